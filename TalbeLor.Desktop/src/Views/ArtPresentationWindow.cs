/*
 * Pages through a design's showcase pictures beside a details panel, and closes with true from the
 * action button or false from Close or Escape. The design constructor builds the layout and calls
 * Show(0) once the window opens. Arrows, dots and the Left/Right keys all go through Show, which
 * wraps the index, repaints the caption and dots, then awaits a per-index load task kept in
 * _loads. Downloads fail softly to a null bitmap, so the frame shows a notice instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Art;

namespace TalbeLor.Desktop.Views;

/// <summary>The in-app ART presentation — a viewer cycling a design's uploaded showcase pictures with
/// prev/next arrows and dots, beside the design's meta-card. Pictures load lazily (the current one first,
/// then it warms the next one); a load failure shows a notice in the frame and keeps the arrows working.</summary>
public sealed class ArtPresentationWindow : Window
{
    /// <summary>
    /// Static, so every window shares one client. A request running past 30 seconds throws, and
    /// LoadAsync turns that into a null bitmap.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Filled once in the design constructor; its positions are the keys of _loads and the values
    /// of _index.
    /// </summary>
    private readonly List<ArtShowcasePicture> _pictures = [];
    /// <summary>Every picture is fetched once: its task is shared by the first show, the neighbour
    /// warming and any later step landing on it.</summary>
    private readonly Dictionary<int, Task<Bitmap?>> _loads = [];
    private readonly Image _image;
    private readonly TextBlock _caption;
    private readonly StackPanel _dots;
    private readonly TextBlock _loading;
    /// <summary>
    /// Once Show has run on a non-empty list it stays within 0 to Count - 1.
    /// </summary>
    private int _index;

    public ArtPresentationWindow()
    {
        _image = new Image { Stretch = Stretch.Uniform };
        _caption = new TextBlock { Classes = { "muted" }, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        // Shares a Panel with _image and stays visible while a load is pending or after it failed.
        _loading = new TextBlock { Text = Strings.Loading, Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        // Builds only the shared controls; the design constructor chains here before laying them
        // out.
        Ui.Dress(this, "ART", 1100, 720);
    }

    public ArtPresentationWindow(ArtDesignInfo design, string actionLabel, bool actionEnabled, string actionTip) : this()
    {
        Title = string.Format(Strings.ART2, design.Name);
        _pictures.AddRange(design.Pictures);

        // The step of -1 or +1 is added to _index on each click; Show does the wrapping.
        Button prev = Arrow("‹", -1, Strings.PreviousPicture), next = Arrow("›", +1, Strings.NextPicture);
        var frame = new Grid { Children =
        {
            Ui.Themed(new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Child = new Panel { Children = { _loading, _image } } }, Border.BackgroundProperty, "InsetBrush"),
            prev, next,
        } };
        var stage = new DockPanel { Margin = new Thickness(18, 18, 10, 14) };
        stage.Children.Add(new StackPanel { Children = { _caption, _dots }, Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            [DockPanel.DockProperty] = Dock.Bottom });
        stage.Children.Add(frame);

        // Blank parts are dropped so no stray separators appear: an empty Collection gives just
        // the collage label and the shape label.
        string meta = string.Join("  ·  ", new[] { design.Collection,
            design.IsAlbum ? string.Format(Strings.Collages3, design.SpreadCount) : Strings.OneCollage, design.ShapeLabel
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var open = Ui.Button(actionLabel, actionEnabled);
        open.IsEnabled = actionEnabled;
        open.HorizontalAlignment = HorizontalAlignment.Stretch;
        open.HorizontalContentAlignment = HorizontalAlignment.Center;
        ToolTip.SetTip(open, actionTip);
        // Close(true) is the result a dialog caller receives; the Close button and Escape give
        // false.
        open.Click += (_, _) => Close(true);
        var close = Ui.Button(Strings.Close, false, 32);
        close.HorizontalAlignment = HorizontalAlignment.Stretch;
        close.HorizontalContentAlignment = HorizontalAlignment.Center;
        close.Click += (_, _) => Close(false);

        var metaPanel = new StackPanel { Width = 280, Margin = new Thickness(8, 22, 22, 18), Spacing = 8,
            Children =
            {
                Ui.Heading(design.Name), Ui.Muted(meta, 12),
                new TextBlock { Text = design.PriceLabel, FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) },
                Ui.Muted(string.IsNullOrWhiteSpace(design.Description) ? "" : design.Description, 13),
                new Border { Height = 10 }, open, close,
                Ui.Muted(design.IsAlbum ? Strings.AMockUpLaysOutEveryCollageOfTheOpenAlbum2
                    : Strings.ADownloadedDesignJoinsYourTemplatesUnderART, 11.5),
            } };
        // Added before the stage so that the stage, as the DockPanel's last child, fills the
        // remaining width.
        metaPanel[DockPanel.DockProperty] = Dock.Right;
        Content = new DockPanel { Children = { metaPanel, stage } };

        // The first picture is requested only once the window is open.
        Opened += (_, _) => Show(0);
    }

    /// <summary>The index currently on screen. 0 until the first picture shows.</summary>
    public int Index => _index;

    public int Count => _pictures.Count;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only Left, Right and Escape are marked handled; other keys pass on untouched.
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Key.Left: Show(_index - 1); e.Handled = true; break;
            case Key.Right: Show(_index + 1); e.Handled = true; break;
            case Key.Escape: Close(false); e.Handled = true; break;
        }
    }

    private Button Arrow(string glyph, int step, string tip)
    {
        var b = new Button { Classes = { "pill" },
            Content = new TextBlock { Text = glyph, FontSize = 30, Foreground = Brushes.White },
            Background = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)),
            HorizontalAlignment = step < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0),
            Padding = new Thickness(14, 2, 14, 6) };
        ToolTip.SetTip(b, tip);
        // Reads _index at click time, so each click steps from the picture on screen.
        b.Click += (_, _) => Show(_index + step);
        return b;
    }

    private async void Show(int index)
    {
        // With no pictures the notice replaces the loading text and _index stays 0.
        if (_pictures.Count == 0) { _loading.Text = Strings.NoPicturesYet; return; }
        // The double modulo wraps both ways: with 4 pictures, -1 gives (-1 + 4) % 4 = 3 and 4
        // gives 0.
        _index = ((index % _pictures.Count) + _pictures.Count) % _pictures.Count;
        _caption.Text = _pictures[_index].Caption;
        _caption.IsVisible = !string.IsNullOrWhiteSpace(_caption.Text);
        PaintDots();

        // Kept before the await; if the user steps while this load runs, the result is not shown
        // here but stays cached for later.
        int wanted = _index;
        _loading.IsVisible = true;
        Bitmap? bitmap = await Load(wanted);
        if (wanted == _index)
        {
            _image.Source = bitmap;
            // A null bitmap means the load failed, so the image is cleared and the failure notice
            // stays up.
            _loading.IsVisible = bitmap is null;
            _loading.Text = bitmap is null ? Strings.ThisPictureCouldNotBeLoaded : Strings.Loading;
        }
        // Not awaited. With one picture (0 + 1) % 1 = 0, so it only returns the cached task.
        Load((wanted + 1) % _pictures.Count);            // warm the neighbour, if not already warming
    }

    /// <summary>Fetch once, keep forever: every show and the neighbour warming share this task.</summary>
    private Task<Bitmap?> Load(int index) =>
        _loads.TryGetValue(index, out Task<Bitmap?>? cached) ? cached : _loads[index] = LoadAsync(_pictures[index].Url);

    private static async Task<Bitmap?> LoadAsync(string url)
    {
        try
        {
            // A non-success status throws here and ends in the catch below.
            byte[] bytes = await Http.GetByteArrayAsync(url);
            // Decoded to a bounded pixel width.
            return await Task.Run(() => Bitmap.DecodeToWidth(new MemoryStream(bytes), 1800, BitmapInterpolationMode.HighQuality));
        }
        catch (Exception e)
        {
            // Any download or decode failure is logged with its URL. The null result stays cached,
            // so that picture is not fetched again while this window is open.
            Log.Error("ART presentation picture " + url, e);
            return null;
        }
    }

    private void PaintDots()
    {
        // Rebuilt on every show; the current dot is drawn wider (22 against 9) and in its own
        // colour.
        _dots.Children.Clear();
        // One picture needs no dots.
        _dots.IsVisible = _pictures.Count > 1;
        for (int i = 0; i < _pictures.Count; i++)
        {
            // A per-iteration copy, so each dot's handler keeps its own index rather than the
            // loop's final value.
            int captured = i;
            var dot = new Border { Width = i == _index ? 22 : 9, Height = 9, CornerRadius = new CornerRadius(4.5),
                Background = i == _index ? new SolidColorBrush(Color.FromRgb(0xC9, 0xA7, 0xFF))
                    : new SolidColorBrush(Color.FromArgb(0x70, 0x9C, 0xA8, 0xB6)), Cursor = new Cursor(StandardCursorType.Hand) };
            dot.PointerPressed += (_, _) => Show(captured);
            _dots.Children.Add(dot);
        }
    }
}
