using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Views;

/// Lets the user see their work three ways: the whole file, as it goes to the
/// printer, just the page, as it will be once the spread is cut, or the page at
/// the album's print resolution.
///
/// The print resolution view is the same quality as what the Export button makes —
/// the page renderer's print mode, reading the original photos rather than the
/// screen-size previews.
public partial class PrintPreviewWindow : Window
{
    private readonly AlbumProject _project;
    private int _index;
    private Mode _mode;
    private int _version;

    /// The preview renderer keeps the photos it reads at screen size in a cache, so
    /// flicking between the views is quick. The print renderer has no cache: it
    /// reads every photo at full resolution each time.
    private readonly SpreadRenderer _previewRenderer = new(new PreviewPhotoCache(1600, 471859200L));
    private readonly SpreadRenderer _printRenderer = new(null);

    private enum Mode { FullFile, Trimmed, PrintResolution }

    /// Needed for the XAML previewer
    public PrintPreviewWindow() => InitializeComponent();

    public PrintPreviewWindow(AlbumProject project, int index) : this()
    {
        _project = project;
        // Clamping keeps the index valid even when there are no spreads. The count minus one would
        // be -1, which is why the upper bound is raised to 0.
        _index = Math.Clamp(index, 0, Math.Max(0, project.Spreads.Count - 1));

        Image.ZoomChanged += zoom => ZoomText.Text = $"{zoom * 100:0}%";
        // The first render waits for Opened so that the image has its bounds and the window has
        // its render scaling for sizing.
        Opened += (_, _) => ShowPageAsync(false);
    }

    private void Full_Click(object sender, RoutedEventArgs e) => SetMode(Mode.FullFile);
    private void Trimmed_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Trimmed);
    private void Print_Click(object sender, RoutedEventArgs e) => SetMode(Mode.PrintResolution);

    private void Fit_Click(object sender, RoutedEventArgs e) => Image.Fit();
    private void Actual_Click(object sender, RoutedEventArgs e) => Image.Actual();

    private void Previous_Click(object sender, RoutedEventArgs e) => Go(_index - 1);
    private void Next_Click(object sender, RoutedEventArgs e) => Go(_index + 1);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // The global shortcuts would undo, switch tool and the rest out from under a
        // window that is meant to do nothing but inspect.
        switch (e.Key)
        {
            case Avalonia.Input.Key.Left:
                Go(_index - 1);
                break;
            case Avalonia.Input.Key.Right:
                Go(_index + 1);
                break;
            case Avalonia.Input.Key.Home:
                Go(0);
                break;
            case Avalonia.Input.Key.End:
                // int.MaxValue is passed on purpose, because Go clamps it to the last spread.
                Go(int.MaxValue);
                break;
            case Avalonia.Input.Key.Escape:
                Close();
                break;
            default:
                // Other keys go unhandled so they still reach the default handling.
                return;
        }

        e.Handled = true;
    }

    private void SetMode(Mode mode)
    {
        _mode = mode;
        ShowPageAsync(false);
    }

    private void Go(int index)
    {
        // Does nothing when the window was built with no project or the project has no spreads.
        if (_project == null || _project.Spreads.Count == 0) return;

        var clamped = Math.Clamp(index, 0, _project.Spreads.Count - 1);
        // Stepping past either end clamps back to the current spread; returning here avoids
        // re-rendering a page that is already shown.
        if (clamped == _index) return;

        _index = clamped;
        ShowPageAsync(true);
    }

    /// The render is heavy — especially print resolution, which re-reads
    /// every photo at full resolution — so it runs on a worker thread. A
    /// render that has been overtaken by another (the user stepped to a
    /// different spread or switched mode while this one was working) is
    /// thrown away instead of being shown over the page that replaced it.
    private async Task ShowPageAsync(bool keepView)
    {
        if (_project == null || _project.Spreads.Count == 0) return;

        // Taken before the await; any later call bumps the counter, so a render that finishes
        // after being overtaken sees a different number and is discarded.
        var version = ++_version;

        FullButton.Classes.Set("accent", _mode == Mode.FullFile);
        TrimmedButton.Classes.Set("accent", _mode == Mode.Trimmed);
        PrintButton.Classes.Set("accent", _mode == Mode.PrintResolution);

        PositionText.Text = $"{_index + 1} / {_project.Spreads.Count}";

        // The print preview re-reads every photo at full resolution, which
        // takes a moment; the window stays as it was until the render lands —
        // but the spinner makes that moment visible, instead of the window
        // simply not responding.
        BusyTitle.Text = _mode == Mode.PrintResolution
            ? string.Format(Strings.RenderingAtDPI, _project.Album.Dpi)
            : Strings.Rendering;
        BusyDetail.Text = _mode == Mode.PrintResolution
            ? Strings.ReadingTheOriginalPhotosExactlyLikeAnExport
            : "";
        BusyDetail.IsVisible = _mode == Mode.PrintResolution;
        BusyPanel.IsVisible = true;

        // The spread is cloned on the UI thread so the worker renders a snapshot, not a spread
        // that may be edited while it runs. The mode is copied for the same reason, since the
        // buttons can change it mid-render.
        var spread = _project.Spreads[_index].Clone();
        var mode = _mode;

        var scaling = RenderScaling;
        // Renders at one and a half times the on-screen width, scaled by the display's scaling, so
        // zooming in stays sharp. Example: a 1000-pixel-wide view at 2x scaling gives 3000 pixels;
        // the result is always between 800 and 4096.
        var pixelWidth = (int)Math.Clamp(Math.Max(Image.Bounds.Width, 800) * Math.Max(1, scaling) * 1.5, 800, 4096);

        PageRender? render = null;
        try
        {
            // A failed render is logged and leaves the render null, so the window shows the
            // can't-render message instead of an exception escaping the async call.
            render = await Task.Run(() => RenderPage(spread, mode, pixelWidth));
        }
        catch (Exception error)
        {
            Log.Error("print preview failed", error);
        }

        // A newer request (the user stepped to another spread, or switched mode)
        // supersedes this one: drop it on the floor.
        if (version != _version) return;

        // The spinner is hidden only by the newest request. An overtaken render leaves it up for
        // the render that replaced it.
        BusyPanel.IsVisible = false;

        if (render == null)
        {
            PageInfo.Text = Strings.ThisPageCouldNotBeRendered;
            return;
        }

        // Bleed is zero in trimmed and print-resolution modes, so the trim-line guide is only
        // drawn over the full file. The four values are fractions of the image: left, top, right,
        // bottom.
        Image.TrimLine = render.BleedX > 0 ? (render.BleedX, render.BleedY, 1 - render.BleedX, 1 - render.BleedY) : null;
        // keepView is true only when stepping between spreads, so the zoom and pan carry over. A
        // mode switch or the first show starts from a fresh view.
        Image.Show(render.Image, keepView);

        // What the page will measure when it is cut out.
        var album = _project.Album;
        // Bleed is added on both sides, and only when the render carries it. So trimmed and
        // print-resolution views report the cut size, and the full file reports the cut size plus
        // two bleeds.
        var widthMm = album.SpreadWidthMm + (render.BleedX > 0 ? album.BleedMm * 2 : 0);
        var heightMm = album.PageHeightMm + (render.BleedY > 0 ? album.BleedMm * 2 : 0);

        PageInfo.Text = render.Mode == Mode.PrintResolution
            ? string.Format(Strings.MmPxAtDPI, widthMm, heightMm, render.Image.PixelSize.Width, render.Image.PixelSize.Height, render.Dpi)
            : string.Format(Strings.MmPrintsPxAtDPI, widthMm, heightMm, Pixels(widthMm), Pixels(heightMm), album.Dpi);

        UpdateResolutionPanel(render);
    }

    /// <summary>
    /// Converts millimetres to pixels at the album's DPI. Example: 300 mm at 300 DPI gives 300 /
    /// 25.4 * 300 = 3543 pixels.
    /// </summary>
    private int Pixels(double mm) => (int)Math.Round(mm / 25.4 * _project.Album.Dpi);

    /// Runs on a worker thread. Writes nothing anywhere a binding reads, so it
    /// is safe to call from one.
    private PageRender RenderPage(Spread spread, Mode mode, int pixelWidth)
    {
        var album = _project.Album;
        // Counts only visible frames that hold a photo. The ready-to-print text uses this number
        // to choose between singular and plural wording.
        var filled = spread.Items.Count(b => !b.IsHidden && !string.IsNullOrEmpty(b.PhotoId));

        if (mode == Mode.PrintResolution)
        {
            // Print mode goes through the same renderer as Export, so this window
            // shows the file Export produces.
            // Warning about soft photos is given only in print resolution
            // preview mode; in screen resolution preview, it's merely a preview,
            // so we shouldn't be giving the warnings about low dots per inch
            // photos, which won't be shown at the print resolution.
            var warnings = new List<string>();
            var export = new ExportOptions
            {
                IncludeBleed = false,
                ColorSpace = ExportColorSpace.Srgb,
                ApplyWatermark = false
            };

            using var printed = _printRenderer.Render(_project, spread, export, warnings);
            // The print path uses the album's DPI with zero bleed, so no trim line is drawn and
            // the page info reads the bitmap's real pixel size.
            return new PageRender(ToBitmap(printed), mode, album.Dpi, 0, 0, warnings, filled);
        }

        var wholeSpread = mode == Mode.FullFile;

        using var preview = _previewRenderer.RenderPreview(_project, spread, pixelWidth, new ExportOptions { ApplyWatermark = false }, null, wholeSpread, false, false);

        // The bleed as a fraction of the whole image, for the guide that marks the
        // trim line. Zero bleed means there is no line to draw.
        var bleedX = wholeSpread && album.SpreadWidthMm > 0 ? album.BleedMm / (album.SpreadWidthMm + album.BleedMm * 2) : 0;
        var bleedY = wholeSpread && album.PageHeightMm > 0 ? album.BleedMm / (album.PageHeightMm + album.BleedMm * 2) : 0;

        return new PageRender(ToBitmap(preview), mode, SpreadRenderer.PreviewDpi(album, pixelWidth), bleedX, bleedY, Array.Empty<string>(), filled);
    }

    private static Bitmap ToBitmap(SkiaSharp.SKBitmap source) => BitmapBridge.ToAvalonia(source);

    /// One line saying whether the whole lot will print — green when it all will,
    /// amber when some of it won't — instead of a warning under every photo on
    /// the page shouting the same sentence.
    private void UpdateResolutionPanel(PageRender render)
    {
        ResolutionPanel.IsVisible = true;

        if (render.Mode != Mode.PrintResolution)
        {
            ResolutionPanel.Background = new SolidColorBrush(Color.FromRgb(26, 29, 36));
            ResolutionTitle.Text = Strings.Resolution;
            ResolutionTitle.Foreground = new SolidColorBrush(Color.FromRgb(156, 168, 182));
            ResolutionDetail.Text = Strings.SwitchToPrintResolutionToRenderThisCollage;
            return;
        }

        if (render.Warnings.Count == 0)
        {
            ResolutionPanel.Background = new SolidColorBrush(Color.FromArgb(48, 57, 211, 83));
            ResolutionTitle.Text = Strings.ReadyToPrint;
            ResolutionTitle.Foreground = new SolidColorBrush(Color.FromRgb(110, 224, 138));
            ResolutionDetail.Text = render.PhotoCount == 1
                ? string.Format(Strings.ThePhotoOnThisCollageHasThePixelsForDPI, _project.Album.Dpi)
                : string.Format(Strings.AllPhotosOnThisCollageHaveThePixelsForDPI, render.PhotoCount, _project.Album.Dpi);
            return;
        }

        ResolutionPanel.Background = new SolidColorBrush(Color.FromArgb(48, 232, 196, 104));
        ResolutionTitle.Text = Language.Count(render.Warnings.Count, Strings.T1PhotoPrintsSoft, Strings.PhotosPrintSoft);
        ResolutionTitle.Foreground = new SolidColorBrush(Color.FromRgb(232, 196, 104));
        ResolutionDetail.Text = string.Join("   ·   ", render.Warnings.Select(StripContext));
    }

    /// Drops whatever comes before the first ": " of a warning, so this one-line
    /// summary of the whole page leads with the message itself.
    private static string StripContext(string warning)
    {
        var colon = warning.IndexOf(": ", StringComparison.Ordinal);
        // A colon at the very end would leave nothing after it, so in that case the warning is
        // kept whole.
        return colon < 0 || colon + 2 >= warning.Length ? warning : warning[(colon + 2)..];
    }

    private sealed record PageRender(Bitmap Image, Mode Mode, int Dpi, double BleedX, double BleedY, IReadOnlyList<string> Warnings, int PhotoCount);
}
