/*
 * Shows a dialog for exporting one collage for social media: the user picks a single full-spread
 * picture or a two-picture carousel, and whether to sign the pictures, with a studio name and
 * corner. Every button click, checkbox change or text edit goes through Changed, which updates the
 * button highlights and the signature panel and then starts a background preview render. A version
 * counter makes sure only the newest preview reaches the screen, and a lock keeps the shared
 * renderer to one render at a time. Clicking Export closes the window with the current
 * SocialExportChoice as its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

/// <summary>Asks how to export the current collage for social media.</summary>
public sealed class SocialExportWindow : Window
{
    /// <summary>
    /// The order of this array sets the order of the corner toggle buttons.
    /// </summary>
    private static readonly (SignatureCorner Corner, string Label)[] Corners =
        [(SignatureCorner.TopLeft, Strings.TopLeft), (SignatureCorner.TopRight, Strings.TopRight), (SignatureCorner.BottomLeft, Strings.BottomLeft),
            (SignatureCorner.BottomRight, Strings.BottomRight)];

    /// <summary>
    /// These three stay null when only the parameterless constructor runs, and RedrawPreview then
    /// does nothing.
    /// </summary>
    private readonly AlbumProject? _project;
    private readonly Spread? _spread;
    private readonly SKBitmap? _logo;
    private readonly PreviewPhotoCache _photos;
    private readonly SpreadRenderer _renderer;
    /// <summary>
    /// Serializes thread-pool renders, because they all share _renderer and _photos.
    /// </summary>
    private readonly object _renderLock;
    private readonly StackPanel _preview;
    private readonly TextBlock _sizes;
    private readonly CheckBox _signed;
    private readonly TextBox _studio;
    private readonly TextBlock _line;
    private readonly StackPanel _signatureOptions;
    /// <summary>
    /// Changed uses these two maps to highlight the selected layout and corner.
    /// </summary>
    private readonly Dictionary<SocialLayout, Button> _layoutButtons = new();
    private readonly Dictionary<SignatureCorner, ToggleButton> _cornerButtons = new();
    private SocialLayout _layout;
    private SignatureCorner _corner = SignatureCorner.BottomRight;
    /// <summary>
    /// Raised by each redraw; background work compares its captured copy against it to drop stale
    /// results.
    /// </summary>
    private int _previewVersion;

    public SocialExportWindow()
    {
        _photos = new PreviewPhotoCache(1000, 450L * 1024 * 1024);
        _renderLock = new object();
        _preview = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _sizes = Ui.Muted("", 12);
        _signed = new CheckBox { Content = Strings.SignThePictures, FontWeight = FontWeight.SemiBold };
        _studio = Ui.Box(null, Strings.YourStudioName);
        _line = Ui.Muted("", 12);
        _signatureOptions = new StackPanel { Spacing = 10 };
        Ui.Dress(this, Strings.ExportForSocialMediaBeta2, 760);
        _renderer = new SpreadRenderer(_photos);
        // The preview photo cache lives only as long as the window.
        Closed += (_, _) => _photos.Dispose();
    }

    public SocialExportWindow(AlbumProject project, Spread spread, int collageNumber, SocialExportChoice last,
        SKBitmap? logo) : this()
    {
        _project = project;
        // Preview renders use this clone rather than the caller's spread.
        _spread = spread.Clone();
        _logo = logo;
        _layout = last.Layout;
        _corner = last.Corner;
        // These are set before any handlers are attached, so restoring the last choice does not
        // fire Changed early.
        _signed.IsChecked = last.Signed;
        _studio.Text = last.Studio;
        _studio.Width = 280;
        _studio.HorizontalAlignment = HorizontalAlignment.Left;

        var body = new StackPanel { Margin = new Thickness(22, 20, 22, 18), Spacing = 14 };
        body.Children.Add(Ui.Heading(string.Format(Strings.CollageForSocialMedia, collageNumber)));
        body.Children.Add(Ui.Muted(Strings.PicturesToPostDrawnFromTheCollageAt2048Px, 12.5));

        body.Children.Add(new Border
        {
            Height = 290, CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromRgb(16, 18, 22)),
            Padding = new Thickness(12), Child = _preview,
        });
        body.Children.Add(_sizes);

        // Column 1 is a 12-pixel gap between the two layout buttons in columns 0 and 2.
        var layouts = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        layouts.Children.Add(LayoutOption(SocialLayout.FullSpread, Strings.FullSpread,
            Strings.OnePictureOfTheWholeCollage2048PxOnItsLong, 0));
        layouts.Children.Add(LayoutOption(SocialLayout.Carousel, Strings.InstagramCarousel,
            Strings.TwoPicturesOnePerPage2048PxEachTheySwipeFrom, 2));
        body.Children.Add(layouts);

        // Checking the box or editing the studio name re-renders the preview, because signing
        // changes the pictures.
        _signed.IsCheckedChanged += (_, _) => Changed();
        _studio.TextChanged += (_, _) => Changed();
        body.Children.Add(_signed);
        var corners = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var (corner, label) in Corners)
        {
            var button = new ToggleButton { Content = label, Classes = { "bar" }, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            // Changed resets IsChecked on every corner button, so clicking the already selected
            // corner leaves it checked rather than toggling it off.
            button.Click += (_, _) =>
            {
                _corner = corner;
                Changed();
            };
            _cornerButtons[corner] = button;
            corners.Children.Add(button);
        }
        _signatureOptions.Margin = new Thickness(26, 0, 0, 0);
        _signatureOptions.Children.Add(Ui.Field(Strings.StudioName, _studio));
        _signatureOptions.Children.Add(_line);
        _signatureOptions.Children.Add(Ui.Field(Strings.Corner, corners));
        body.Children.Add(_signatureOptions);
        body.Children.Add(Ui.Muted(Strings.MakeSureYourClientAgreesToTheirPhotosBeing, 12));

        var cancel = Ui.Button(Strings.Cancel);
        cancel.Click += (_, _) => Close();
        var ok = Ui.Button(Strings.Export2, accent: true);
        ok.Name = "SocialExportButton";
        // Export returns the choice as the dialog result, while Cancel closes with no result.
        ok.Click += (_, _) => Close(Choice());
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, ok },
        });
        Content = new ScrollViewer { Content = body };
        // Applies the restored choice to the buttons and starts the first preview.
        Changed();
    }

    /// <summary>
    /// An unchecked or indeterminate box counts as unsigned, and a null studio name becomes an
    /// empty string after trimming.
    /// </summary>
    public SocialExportChoice Choice() => new(_layout, _signed.IsChecked == true, _studio.Text?.Trim() ?? "", _corner);

    private Button LayoutOption(SocialLayout layout, string title, string detail, int column)
    {
        var button = new Button { Classes = { "bar" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Height = double.NaN, MinHeight = 0, Padding = new Thickness(14, 10) };
        button.Content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = detail, FontSize = 12, FontWeight = FontWeight.Normal, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 },
            },
        };
        button.Click += (_, _) =>
        {
            _layout = layout;
            Changed();
        };
        Grid.SetColumn(button, column);
        _layoutButtons[layout] = button;
        return button;
    }

    private void Changed()
    {
        foreach (var (layout, button) in _layoutButtons)
        {
            button.Classes.Set("accent", layout == _layout);
        }
        foreach (var (corner, button) in _cornerButtons)
        {
            button.IsChecked = corner == _corner;
        }
        var choice = Choice();
        // When unsigned, the signature options are disabled and dimmed to 45% opacity, but their
        // values are kept for the next time the box is checked.
        _signatureOptions.IsEnabled = choice.Signed;
        _signatureOptions.Opacity = choice.Signed ? 1 : 0.45;
        _line.Text = string.Format(Strings.Signed, SocialExport.SignatureLine(choice.Studio));
        RedrawPreview(choice);
    }

    /// <summary>The exact pictures the export will produce, rendered small in the background.</summary>
    private void RedrawPreview(SocialExportChoice choice)
    {
        if (_project is null || _spread is null)
        {
            return;
        }
        // The version and the fields are captured into locals so the task works only with values
        // fixed at this call.
        var version = ++_previewVersion;
        var project = _project;
        var spread = _spread;
        // The logo is only passed to the renderer when the pictures are signed.
        var options = new SocialExportOptions(choice.Layout, choice.Signature, choice.Corner,
            choice.Signed ? _logo : null);
        // Previews are drawn small, at 600 px on the long side for one picture or 300 px for each
        // carousel panel.
        var longSide = choice.Layout == SocialLayout.FullSpread ? 600 : 300;
        Task.Run(() =>
        {
            List<SKBitmap> pictures;
            try
            {
                lock (_renderLock)
                {
                    // A task still waiting on the lock after a newer redraw has started skips its
                    // render entirely.
                    if (version != _previewVersion)
                    {
                        return;
                    }
                    pictures = SocialExport.Render(project, spread, options, _renderer, longSide);
                }
            }
            catch (Exception exception)
            {
                Log.Error("social preview failed", exception);
                return;
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Checked again on the UI thread, because a newer redraw may have started
                    // while this one was rendering.
                    if (version != _previewVersion)
                    {
                        return;
                    }
                    _preview.Children.Clear();
                    foreach (var picture in pictures)
                    {
                        _preview.Children.Add(new Border
                        {
                            BoxShadow = BoxShadows.Parse("0 2 10 0 #70000000"),
                            Child = new Image
                            {
                                Source = BitmapBridge.ToAvalonia(picture),
                                Stretch = Stretch.Uniform, MaxHeight = 266,
                                MaxWidth = choice.Layout == SocialLayout.FullSpread ? 690 : 330,
                            },
                        });
                    }
                    _sizes.Text = SizesText(project.Album, choice.Layout);
                }
                finally
                {
                    // Every rendered SKBitmap is disposed once the UI thread is done, whether it
                    // was shown or dropped as stale.
                    foreach (var picture in pictures)
                    {
                        picture.Dispose();
                    }
                }
            });
        });
    }

    private static string SizesText(AlbumSettings album, SocialLayout layout)
    {
        // Math.Max keeps a zero page height from dividing by zero. For example, a 600 mm spread
        // with 300 mm pages gives an aspect of 2, so the full picture is LongSide wide and half of
        // LongSide tall.
        var aspect = album.SpreadWidthMm / Math.Max(1.0, album.PageHeightMm);
        if (layout == SocialLayout.FullSpread)
        {
            var width = aspect >= 1 ? SocialExport.LongSide : (int)Math.Round(SocialExport.LongSide * aspect);
            var height = aspect >= 1 ? (int)Math.Round(SocialExport.LongSide / aspect) : SocialExport.LongSide;
            return string.Format(Strings.T1PicturePx, width, height);
        }
        // Each carousel panel is half the spread wide. With an aspect of 2, a page is 1.0 and both
        // panels are LongSide square. With an aspect of 1.4, a page is 0.7, which gives panels
        // round(LongSide × 0.7) wide and LongSide tall.
        var page = aspect / 2;
        var panelWidth = page >= 1 ? SocialExport.LongSide : (int)Math.Round(SocialExport.LongSide * page);
        var panelHeight = page >= 1 ? (int)Math.Round(SocialExport.LongSide / page) : SocialExport.LongSide;
        // The padding note is only added when a page's aspect falls outside the TallestAspect to
        // WidestAspect range.
        var padded = page is < SocialExport.TallestAspect or > SocialExport.WidestAspect ? Strings.PaddedWithWhiteToFitInstagram : "";
        return string.Format(Strings.T2PicturesPxEachPostThemInThisOrderTheLeft, panelWidth, panelHeight, padded);
    }
}
