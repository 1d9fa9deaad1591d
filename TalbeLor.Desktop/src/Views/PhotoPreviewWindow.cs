/*
 * Shows one photo from a list at a time in a zoomable view, with previous and next buttons,
 * keyboard navigation and a zoom readout. Each Show call increments a generation counter and keeps
 * its own copy. It then awaits the thumbnail and the full decode, and drops either result if a
 * newer call or the window's closing has changed the counter meanwhile. The displayed bitmap is
 * held in one field, and each swap disposes the previous bitmap only after the view has been given
 * its replacement.
 */
using System.Collections.Generic;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Rendering;
using TalbeLor.Desktop.Texts;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalbeLor.Desktop.Views;

public sealed class PhotoPreviewWindow : Window
{
    private readonly IReadOnlyList<PhotoAsset> _photos;
    private readonly ThumbnailService _thumbnails;
    private readonly ZoomImage _view;
    private readonly TextBlock _name;
    private readonly TextBlock _info;
    private readonly TextBlock _zoom;
    private Bitmap? _shown;
    private int _index;
    /// <summary>
    /// Incremented by every Show and by closing; an awaiting Show compares its copy against it to
    /// tell whether it is stale.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Leaves an empty photo list and a null thumbnail service, so Current returns null and Show
    /// returns at once.
    /// </summary>
    public PhotoPreviewWindow()
    {
        _photos = System.Array.Empty<PhotoAsset>();
        _view = new ZoomImage();
        _name = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        _info = new TextBlock { FontSize = 12, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        _zoom = new TextBlock { FontSize = 12, Width = 48, TextAlignment = TextAlignment.Right,
            Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        Ui.Dress(this, Strings.Photo, 1180, 820);
    }

    /// <summary>
    /// The start index goes through Show's clamp, so an out-of-range value opens the first or last
    /// photo.
    /// </summary>
    public PhotoPreviewWindow(IReadOnlyList<PhotoAsset> photos, int index, ThumbnailService thumbnails) : this()
    {
        _photos = photos;
        _thumbnails = thumbnails;

        var previous = Ui.Button("‹", false, 30);
        previous.Click += (_, _) => Step(-1);
        ToolTip.SetTip(previous, Strings.PreviousPhoto);
        var next = Ui.Button("›", false, 30);
        next.Click += (_, _) => Step(1);
        ToolTip.SetTip(next, Strings.NextPhoto);
        var fit = Ui.Button(Strings.Fit, false, 30);
        fit.Click += (_, _) => _view.Fit();
        var actual = Ui.Button("100%", false, 30);
        actual.Click += (_, _) => _view.Actual();
        ToolTip.SetTip(actual, Strings.OnePhotoPixelPerScreenPixelOrDoubleClickThe);
        // The view's zoom is scaled by the screen's render scaling, so zoom 0.5 at scaling 2 reads
        // 100%.
        _view.ZoomChanged += zoom => _zoom.Text = $"{zoom * 100 * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1):0}%";

        var top = new DockPanel { Margin = new Thickness(14, 8) };
        var zoomTools = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 2,
            Children = { _zoom, new Border { Width = 10 }, fit, actual }
        };
        DockPanel.SetDock(zoomTools, Dock.Right);
        top.Children.Add(zoomTools);
        top.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Children = { previous, next, new Border { Width = 8 }, _name, new Border { Width = 10 }, _info }
        });
        var bar = Ui.Themed(Ui.Themed(new Border { Child = top, BorderThickness = new Thickness(0, 0, 0, 1) },
            Border.BackgroundProperty, "PanelBrush"), Border.BorderBrushProperty, "PanelBorderBrush");
        DockPanel.SetDock(bar, Dock.Top);

        var dock = new DockPanel();
        dock.Children.Add(bar);
        dock.Children.Add(_view);
        Content = dock;

        // Incrementing here makes any pending Show skip its result instead of showing it in a
        // closed window.
        Closed += (_, _) => { _generation++; _shown?.Dispose(); };
        Show(index);
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.Key)
        {
            case Avalonia.Input.Key.Left:
            case Avalonia.Input.Key.Up:
            case Avalonia.Input.Key.PageUp: Step(-1); break;
            case Avalonia.Input.Key.Right:
            case Avalonia.Input.Key.Down:
            case Avalonia.Input.Key.Space:
            case Avalonia.Input.Key.PageDown: Step(1); break;
            case Avalonia.Input.Key.Home: Show(0); break;
            case Avalonia.Input.Key.End: Show(_photos.Count - 1); break;
            case Avalonia.Input.Key.Escape: Close(); break;
            // Unhandled keys return before the flag is set, so they pass on unmarked.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Show clamps _index, so this never indexes out of range when the list is non-empty.
    /// </summary>
    public PhotoAsset? Current => _photos.Count == 0 ? null : _photos[_index];

    private void Step(int by) => Show(_index + by);

    private async void Show(int index)
    {
        if (_photos.Count == 0) return;
        // At either end a step stays put but still reloads, e.g. Step(1) on the last of 5 photos
        // gives Clamp(5, 0, 4) = 4.
        _index = System.Math.Clamp(index, 0, _photos.Count - 1);
        var photo = _photos[_index];
        var generation = ++_generation;
        Title = string.Format(Strings.LAYON3, photo.FileName);
        _name.Text = photo.FileName;
        _info.Text = string.Format(Strings.PositionOfTotal, _index + 1, _photos.Count)
            + (photo.WidthPx > 0 ? string.Format(Strings.PixelSizeSuffix, photo.WidthPx, photo.HeightPx) : "");

        // The thumbnail is shown only if no newer Show call has started while it loaded; a stale
        // one would overwrite the newer photo. A thumbnail that fails is logged, and the full
        // image is still loaded.
        try
        {
            // The thumbnail is shown only when the service exists, returns data and no newer Show
            // has started.
            if (_thumbnails is not null && await _thumbnails.GetAsync(photo) is { } thumb && generation == _generation)
                Replace(new Bitmap(new System.IO.MemoryStream(thumb)), keepView: false);
        }
        catch (System.Exception ex)
        {
            Services.Log.Error("thumbnail of " + photo.Path, ex);
        }

        SkiaSharp.SKBitmap? full = null;
        try
        {
            // Decoding runs on a worker thread so the window stays responsive while large files
            // load.
            full = await System.Threading.Tasks.Task.Run(() => ImageOrientationLoader.Load(photo.Path));
            if (generation != _generation) return;
            if (full is null) { _info.Text += Strings.TheOriginalFileCouldNotBeRead; return; }
            var replacement = BitmapBridge.ToAvalonia(full);
            // With nothing shown yet, the full image takes the fresh-show path; otherwise it is
            // swapped in place of the thumbnail and the thumbnail is disposed afterwards.
            if (_shown is null) Replace(replacement, keepView: false);
            else
            {
                var old = _shown;
                _shown = replacement;
                _view.Swap(replacement);
                old.Dispose();
            }
        }
        catch (System.Exception ex)
        {
            Services.Log.Error("preview of " + photo.Path, ex);
        }
        finally
        {
            // The decoded Skia bitmap is released on every path, including the stale and
            // unreadable returns.
            full?.Dispose();
        }
    }

    /// <summary>
    /// The previous bitmap is disposed only after the view has received the new one; keepView is
    /// passed straight to the view.
    /// </summary>
    private void Replace(Bitmap image, bool keepView)
    {
        var old = _shown;
        _shown = image;
        _view.Show(image, keepView);
        old?.Dispose();
    }
}
