using System.Collections.Concurrent;
using System.Diagnostics;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using TalbeLor.Storage;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The open spread, drawn as one rendered frame with the neighbouring spreads at its ends.
/// </summary>
public sealed partial class SpreadView : Control
{
    /// <summary>
    /// Redraws the frame for the current layout. Interaction never waits on it: the heavy
    /// renderer only trails a burst of changes instead of stalling each one.
    /// </summary>
    private void RequestRender()
    {
        if (_project == null || _spread == null || Bounds.Width < 10) return;
        // A new completion source is made only once the previous one has finished, so every
        // request in a burst shares one Rendered task, and it completes only when the trailing
        // render of that burst is done.
        if (_renderDone == null || _renderDone.Task.IsCompleted)
        {
            _renderDone = new System.Threading.Tasks.TaskCompletionSource();
            Rendered = _renderDone.Task;
        }
        InvalidateVisual();
        if (SlideCarries()) return;  // the sliding frame serves; the fresh one comes after
        // While a render runs, the request is only flagged; the finishing render sees the flag and
        // starts one more, so a burst of edits costs at most one extra render rather than one per
        // edit.
        if (_renderBusy) { _renderAgain = true; return; }
        StartRender();
    }

    private void StartRender()
    {
        if (_project == null || _spread == null)
        {
            _renderBusy = false;
            _renderDone?.TrySetResult();
            return;
        }
        _renderBusy = true;
        var serial = ++_renderSerial;
        var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var coarse = DraftRenders;
        // Draft renders use half the screen scaling but never less than one pixel per unit. For
        // example, a display 800 wide at scaling 2 gives 1600 px in full and 800 px in draft, and
        // the result is always kept within 64..4096.
        var pixelWidth = Math.Clamp((int)Math.Round(Display().Width * (coarse ? Math.Max(1.0, scaling / 2) : scaling)), 64, 4096);
        var bleedMm = ViewBleedMm;
        var version = _version;
        var project = _project;
        // The background thread renders a clone, so edits made on the UI thread while it runs
        // cannot change the spread being drawn.
        var copy = _spread.Clone();
        // A stale frame is first replaced from the quick photo source, once.
        var quick = _frameStale && !_quickShown && QuickPhotos is { } quickPhotos ? new SpreadRenderer(quickPhotos) : null;
        _quickShown |= quick != null;
        // The pending prefetch list is taken over and replaced either way, so a quick pass drops
        // the queued URIs instead of warming them.
        var prefetch = quick == null ? _prefetch : new List<string>();
        _prefetch = new List<string>();
        var geometry = GeometryOf(copy);
        // Decided on the UI thread against what is currently shown. It is checked again when the
        // result arrives, because the shown frame may have changed by then.
        var reflow = quick == null && ReflowsFromShown(copy, geometry);
        Task.Run(() =>
        {
            var watch = Stopwatch.StartNew();
            SKBitmap? rendered = null, bare = null;
            try
            {
                // Both renders share the renderer under one lock, so overlapping chains never use
                // it at the same time.
                lock (_renderLock)
                {
                    rendered = (quick ?? _renderer).RenderPreview(project, copy, pixelWidth, null, null, bleedMm > 0, true, false);
                    if (reflow)
                    {
                        // The bare render has the same spread with its items removed. It is the
                        // design that shows beneath the frames while they move.
                        var empty = copy.Clone();
                        empty.Items.Clear();
                        bare = _renderer.RenderPreview(project, empty, pixelWidth, null, null, bleedMm > 0, true, false);
                    }
                }
            }
            catch (Exception ex) { Log.Error("collage render failed", ex); }
            var renderMs = watch.ElapsedMilliseconds;
            Dispatcher.UIThread.Post(() =>
            {
                // Both bitmaps are disposed when this callback ends, whether they were converted
                // or dropped as out of date.
                using var bareFrame = bare;
                using var renderedFrame = rendered;
                // A result for an older _version is discarded, but the chain below still goes on
                // so a newer render follows.
                if (rendered != null && version == _version)
                {
                    var fade = quick == null && _frameStale && _frame != null;
                    if (fade) { _fadeFrom = _frame; _pageFade = Stopwatch.StartNew(); EnsureTicking(); }
                    // Skipped during a fade, because the fade and the reflow would both claim the
                    // frame.
                    if (bareFrame != null && !fade && _frame != null && ReflowsFromShown(copy, geometry))
                    {
                        // Photos are glued to their frames, so a placed image can not be
                        // flown on its own. What moves is the whole construction: the frames
                        // leave at their old spots while the design beneath them already
                        // shows its new shape; the full frame takes over when they arrive.
                        StartReflow(BitmapBridge.ToAvalonia(bareFrame), geometry);
                        _frame = BitmapBridge.ToAvalonia(rendered);
                    }
                    else _frame = BitmapBridge.ToAvalonia(rendered, fade ? null : _frame);
                    _shownSpreadId = copy.Id;
                    _shownGeometry = geometry;
                    _frameBleedMm = bleedMm;
                    _standIn = null;
                    // A quick frame still counts as stale, so the chained render below replaces it
                    // with a full one.
                    _frameStale = quick != null;
                    _frameCoarse = coarse;
                    // The slide is released only by a render that was started after the slide
                    // began.
                    if (_slideHeld && serial > _slideUntilSerial) ClearSlide();
                    InvalidateVisual();
                    Status?.Invoke($"{rendered.Width}×{rendered.Height} px · {renderMs} ms{(quick != null ? Strings.RenderStatusQuick : coarse ? Strings.RenderStatusDraft : "")}");
                }
                // If drafts were switched off while a draft was rendering, one more render at full
                // resolution follows.
                if (coarse && !DraftRenders) _renderAgain = true;
                // A quick pass always chains into a full render. Otherwise the busy flag and the
                // Rendered task are released only when nothing is waiting.
                if (_renderAgain || quick != null) { _renderAgain = false; StartRender(); }
                else { _renderBusy = false; _renderDone?.TrySetResult(); }
            });
            // Warm the photos the coming frames will need; a moved view or a waiting edit cuts it short.
            var photos = _photos;
            foreach (var path in prefetch)
            {
                // Prefetching runs after the result has been posted, so it never delays the frame.
                if (version != _version) break;  // the view moved on — what is left is already stale
                if (_renderAgain) return;        // an edit is waiting; it would only queue behind this
                try { using (photos.Load(path, SKColorSpace.CreateSrgb())) { } }
                catch (Exception ex) { Log.Error("prefetch failed for " + path, ex); }
            }
        });
    }

    /// <summary>The rectangle the focused collage occupies on screen.</summary>
    public Rect Display()
    {
        if (_project == null) return default;
        var fit = FitRect();
        // At zoom 1 the fitted rectangle is used as it is, and pan has no effect.
        if (Math.Abs(_zoom - 1) < 1e-9) return fit;
        var width = fit.Width * _zoom;
        var height = fit.Height * _zoom;
        return new Rect(fit.Center.X - width / 2 + _pan.X, fit.Center.Y - height / 2 + _pan.Y, width, height);
    }

    private Rect ScreenRect(PhotoBox box)
    {
        var display = Display();
        // Screen pixels per millimetre of spread width. For example, a display 1200 px wide for a
        // 600 mm spread gives 2 px/mm, so a box at 10 mm lands 20 px from the display edge.
        var scale = display.Width / _project!.Album.SpreadWidthMm;
        return new Rect(display.X + box.XMm * scale, display.Y + box.YMm * scale,
            box.WidthMm * scale, box.HeightMm * scale);
    }

    /// <summary>Small file-name captions along the bottom of each photo frame, faded with the file-name opacity.</summary>
    private void DrawFileNames(DrawingContext context, Func<string, string> nameOf)
    {
        using var _ = context.PushOpacity(_fileNameOpacity);
        foreach (var box in _spread!.Items)
        {
            if (box.IsHidden || box.PhotoId is not { } id) continue;
            var name = nameOf(id);
            if (name is not { Length: > 0 }) continue;
            var rect = ScreenRect(box);
            // Frames too small to hold a readable pill get no caption.
            if (rect.Width < 46 || rect.Height < 26) continue;
            // 22 px is held back for the pill's 5 px inset and 12 px of padding, so the text stays
            // inside the frame.
            var clipped = PhotoFileLabels.Fit(name, t => Label(t).WidthIncludingTrailingWhitespace, rect.Width - 22);
            if (clipped.Length == 0) continue;
            var text = Label(clipped);
            var pill = new Rect(rect.X + 5, rect.Bottom - 21, text.WidthIncludingTrailingWhitespace + 12, 16);
            context.DrawRectangle(LabelBack, null, pill, 8, 8);
            context.DrawText(text, new Point(pill.X + 6, pill.Y + (pill.Height - text.Height) / 2));
        }
    }

    /// <summary>A file-name caption as it is drawn in its pill.</summary>
    private static FormattedText Label(string text) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace, 10.5, Brushes.White);

    private PhotoBox? FrameAt(Point p) =>
        // Topmost first: the last placed render is the one on screen, so it is the one
        // a click should grab when two collages overlap.
        _spread?.Items.LastOrDefault(b => !b.IsHidden && b.WidthMm > 0 && (!_advanced || !b.Locked) && Contains(b, p));

    /// <summary>The empty-state cue sits centred in its photo frame, noticeably smaller than it.</summary>
    private static Rect PillRect(Rect frame)
    {
        // For example, a 100×200 frame gives a pill 62 wide and min(34, max(22, 60)) = 34 high;
        // height always stays within 22..34.
        var width = Math.Min(130, frame.Width * 0.62);
        var height = Math.Min(34, Math.Max(22, frame.Height * 0.3));
        return new Rect(frame.Center.X - width / 2, frame.Center.Y - height / 2, width, height);
    }

    private bool HasPhoto(PhotoBox box) => box.PhotoId != null && _project!.Photos.Any(p => p.Id == box.PhotoId);

    /// <summary>The empty frame's drawn shape — the same rounded rectangle the photo sits in.</summary>
    private RoundedRect EmptyFrameShape(PhotoBox box, Rect rect)
    {
        // Corner radii are stored in points and converted to pixels here, so the empty shape
        // matches the rendered photo's corners.
        Vector R(double pt) => new(pt * PxPerPt, pt * PxPerPt);
        return new RoundedRect(rect, R(box.CornerRadiusTLPt), R(box.CornerRadiusTRPt), R(box.CornerRadiusBRPt), R(box.CornerRadiusBLPt));
    }

    public override void Render(DrawingContext context)
    {
        // Transparent, but not skipped: a filled background keeps the control hit-testable
        // across its whole surface.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_project == null || _spread == null) return;
        var display = Display();
        // Blueprint first — like the editor — so the album is drawn over it.
        if (_advanced) RenderBlueprint(context, display);
        // Slides under half a pixel are drawn without a transform.
        if (Math.Abs(_slide) > 0.5)
        {
            // Photos ride the slide too — the image is never redrawn mid-move, only translated.
            using var _ = context.PushTransform(Matrix.CreateTranslation(_slide, 0));
            RenderContent(context, display);
        }
        else RenderContent(context, display);
    }

    private void RenderContent(DrawingContext context, Rect display)
    {
        if (_project == null || _spread == null) return;
        RenderNeighbours(context);
        RenderEnds(context);
        var scale = display.Width / _project.Album.SpreadWidthMm;
        // framed includes the bleed, because the rendered frame carries bleed around the page.
        var framed = display.Inflate(_frameBleedMm * scale);
        using (context.PushOpacity(PageOpacity))
        {
            // The collage floats on the background rather than sitting on a white sheet, so an
            // air gap and a shadow stand in for its old hard edge.
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x50, 0, 0, 0)), null,
                framed.Translate(new Vector(0, 3)).Inflate(2));
            // Until the renderer has produced this spread's frame, the stand-in image holds its place.
            if (_frameStale && _frame == null && _standIn is { } stale)
                context.DrawImage(stale, new Rect(0, 0, stale.PixelSize.Width, stale.PixelSize.Height), display);
            else if (ReflowShown())
            {
                // The reflow motion stays procedural: frames move from their old spots to the new ones.
                RenderReflow(context, display, framed);
            }
            // A fresh frame may stage its arrival with the collage's own browse motion.
            else if (_advanced && RenderSlide(context, framed)) { }
            else if (_frame is { } frame)
            {
                // While a previous frame fades out, the new one blends in over it.
                var blend = _fadeFrom is null ? 1 : FadeOf(_pageFade);
                // Once the blend reaches 1 the old frame is released, and later draws skip it.
                if (blend < 1 && _fadeFrom is { } from)
                    context.DrawImage(from, new Rect(0, 0, from.PixelSize.Width, from.PixelSize.Height), framed);
                else
                    _fadeFrom = null;
                using var fadeIn = context.PushOpacity(blend);
                context.DrawImage(frame, new Rect(0, 0, frame.PixelSize.Width, frame.PixelSize.Height), OnPixels(framed, frame));
            }
            else
                context.FillRectangle(Brushes.White, display);   // this spread has no photos yet
        }
        // Frames still waiting for a photo get a drop target drawn, numbered by their place
        // on the spread.
        var itemNumber = 0;
        foreach (var box in _spread.Items)
        {
            // The counter is raised before the skip, so a cue's number is the frame's position
            // among all items, not among the empty ones.
            itemNumber++;
            if (box.IsHidden || box.WidthMm <= 0 || HasPhoto(box)) continue;
            var rect = ScreenRect(box);
            using var _ = Turned(context, box, rect);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xE6, 0xEC, 0xEA, 0xE5)),
                new Pen(new SolidColorBrush(Color.FromRgb(0xB8, 0xB2, 0xA6)), 1, new DashStyle([4, 3], 0)),
                EmptyFrameShape(box, rect));
            if (rect.Width > 70 && rect.Height > 26)
            {
                var cue = new FormattedText(string.Format(Strings.DropPhoto, itemNumber), System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, UiFace, Math.Clamp(rect.Height * 0.09, 11, 16), new SolidColorBrush(Color.FromRgb(0x8C, 0x86, 0x7A)));
                context.DrawText(cue, new Point(rect.Center.X - cue.Width / 2, rect.Center.Y - cue.Height / 2));
            }
        }
        if (_advanced) RenderAdvanced(context, display);
        else if (_selected != null && _spread.Items.Contains(_selected))
        {
            context.DrawRectangle(null, new Pen(Gold, 2.5, null), ScreenRect(_selected));
        }
        if (ShowsNeighbours)
        {
            // The focused page's gold ring fades in with the slide.
            using (context.PushOpacity(0.85))
            using (context.PushOpacity(SlideProgress))
                context.DrawRectangle(null, new Pen(Gold, 3), display.Inflate(1.5));
        }
        if (_proofNumbers is { Count: > 0 } numbers)
        {
            foreach (var box in _spread.Items)
            {
                // Numbers are looked up by item id. Items without an entry, and hidden ones, get
                // no badge.
                if (box.IsHidden || !numbers.TryGetValue(box.Id, out var number)) continue;
                var rect = ScreenRect(box);
                var highlighted = _highlightedProofNumbers.Contains(number);
                var radius = highlighted ? 15.0 : 12.0;
                var centre = new Point(rect.X + radius + 6, rect.Y + radius + 6);
                context.DrawEllipse(new SolidColorBrush(highlighted ? Color.FromRgb(0xF2, 0xC2, 0x3E) : Color.FromRgb(0xD9, 0x36, 0x3E)),
                    new Pen(Brushes.White, highlighted ? 3 : 1.5), centre, radius, radius);
                var glyph = new FormattedText(number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, UiFace,
                    highlighted ? 14 : 12, highlighted ? Brushes.Black : Brushes.White);
                context.DrawText(glyph, new Point(centre.X - glyph.Width / 2, centre.Y - glyph.Height / 2));
            }
        }
        if (_fileNameOpacity > 0 && FileNameOf is { } fileNameOf)
            DrawFileNames(context, fileNameOf);
        RenderWarnings(context);
        if (_advanced) RenderCornerTools(context);
        // A mockup spread carries a note: how many frames are still free, or that it is complete.
        if (_spread.FromMockup)
        {
            // Every item without a photo counts, hidden ones included. A spread with no items is
            // reported as having no frames, never as complete.
            var empty = _spread.Items.Count(b => !HasPhoto(b));
            var complete = empty == 0 && _spread.Items.Count > 0;
            var note = new FormattedText(_spread.Items.Count == 0 ? Strings.NoFrames
                                         : complete ? Strings.Complete
                                         : Language.Count(empty, Strings.FreeFrameCountOne, Strings.FreeFrameCountOther),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiFace, 12, Brushes.White);
            var pill = new Rect(display.X + 8, display.Y + 8, note.Width + 22, note.Height + 10);
            context.DrawRectangle(new SolidColorBrush(complete ? Color.FromArgb(0xE6, 0x1E, 0x7A, 0x4A) : Color.FromArgb(0xD9, 0x16, 0x1A, 0x20)),
                new Pen(new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF)), 1), pill, pill.Height / 2, pill.Height / 2);
            context.DrawText(note, new Point(pill.X + 11, pill.Y + 5));
        }
        // A drop over a shape outlines it and names what the drop does.
        if (_dropShape is { } hoverShape)
        {
            var rect = ElementScreenRect(hoverShape);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x30, 0xF2, 0xC2, 0x3E)),
                new Pen(Gold, 3), rect);
            if (rect.Width > 90 && rect.Height > 30)
            {
                var label = new FormattedText(Strings.FillThisShape,
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiFace, 13, Brushes.White);
                var pill = new Rect(rect.Center.X - label.Width / 2 - 11, rect.Center.Y - label.Height / 2 - 5,
                    label.Width + 22, label.Height + 10);
                context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xD8, 0x1A, 0x1A, 0x1A)),
                    new Pen(new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)), 1), pill, pill.Height / 2, pill.Height / 2);
                context.DrawText(label, new Point(pill.X + 11, pill.Y + 5));
            }
        }
        // A frame under a drop tints gold.
        if (_dropFrame is { } hover)
        {
            var rect = ScreenRect(hover);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x30, 0xF2, 0xC2, 0x3E)),
                new Pen(Gold, 3), rect);

            // A frame that already holds a photo shows a centred replace pill, which turns gold
            // while the drop is over it.
            if (_dragFrom == null && HasPhoto(hover))
            {
                var pill = PillRect(rect);
                context.DrawRectangle(_dropOnPill ? Gold : new SolidColorBrush(Color.FromArgb(0xD8, 0x1A, 0x1A, 0x1A)),
                    new Pen(_dropOnPill ? (IBrush)Brushes.White : new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF)), 1),
                    pill, pill.Height / 2, pill.Height / 2);
                // Pills narrower than 78 px show only the symbol.
                var label = new FormattedText(pill.Width >= 78 ? Strings.Replace : "⇄",
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiFace, 13,
                    _dropOnPill ? Brushes.Black : Brushes.White);
                context.DrawText(label, new Point(pill.Center.X - label.Width / 2, pill.Center.Y - label.Height / 2));
            }
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A photo dragged from a frame of this spread: past the spread it goes around, over
        // another frame it targets that frame, and over its own frame nothing happens.
        if (_spread != null && _dragFrom != null && DragFormats.Placed(e) is { } placed && placed.Item2 == _spread.Id)
        {
            // Going around the spread wins over any frame, so the frame highlight is dropped.
            if (DragAround(e.GetPosition(this), true))
            {
                e.DragEffects = DragDropEffects.Move;
                if (_dropFrame != null) { _dropFrame = null; InvalidateVisual(); }
                return;
            }
            var over = FrameAt(e.GetPosition(this));
            // Hovering over the frame the photo came from is not a target.
            over = over == _dragFrom ? null : over;
            e.DragEffects = over == null ? DragDropEffects.None : DragDropEffects.Move;
            if (!ReferenceEquals(over, _dropFrame))
            {
                _dropFrame = over;
                _dropOnPill = false;
                InvalidateVisual();
            }
            return;
        }
        var photoIds = DragFormats.PhotoIds(e);
        if (photoIds.Count == 0 || _spread == null) { e.DragEffects = DragDropEffects.None; return; }
        e.DragEffects = DragDropEffects.Copy;

        // New photos land on a shape first, otherwise on the frame under the pointer; past
        // the spread they go around it (DragAround).
        var position = e.GetPosition(this);
        // photoIds.Count is always above zero here, so shapes and the spread's ends are always
        // considered.
        if (DragAround(position, photoIds.Count > 0))
        {
            if (_dropFrame != null) { _dropFrame = null; InvalidateVisual(); }
            return;
        }
        var shape = photoIds.Count > 0 ? ShapeAt(position) : null;
        var frame = shape == null ? FrameAt(position) : null;
        // Replacing applies only to a single photo, and only when the pointer is over the pill
        // itself.
        var pill = frame != null && photoIds.Count == 1 && HasPhoto(frame) && PillRect(ScreenRect(frame)).Contains(position);
        // The view is redrawn only when the hover target actually changes, because drag-over
        // events arrive continuously.
        if (!ReferenceEquals(frame, _dropFrame) || !ReferenceEquals(shape, _dropShape) || pill != _dropOnPill)
        {
            _dropFrame = frame;
            _dropShape = shape;
            _dropOnPill = pill;
            InvalidateVisual();
        }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // A photo dragged from a frame of this spread, released here.
        if (_spread != null && _dragFrom is { } from && DragFormats.Placed(e) is { } placed && placed.Item2 == _spread.Id)
        {
            // A neighbour takes it first, then a spot beside the spread, then another frame.
            var beside = _dropBeside;
            var neighbour = _dropNeighbour;
            var holding = _dropFrame;
            ClearDropHover();
            if (neighbour != 0) PlacedPhotoDroppedOnNeighbour?.Invoke(neighbour, from.Id);
            else if (beside != 0) PlacedPhotoDroppedBeside?.Invoke(beside, from.Id);
            else if (holding != null && !ReferenceEquals(holding, from))
                SwapRequested?.Invoke(from, holding, e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta));
            return;
        }
        var photoIds = DragFormats.PhotoIds(e);
        if (photoIds.Count > 0 && DropOnNeighbour(photoIds)) { ClearDropHover(); return; }
        // Past the end / before the start: the photo lands where its position says it does.
        if (photoIds.Count > 0 && _dropBeside is { } beside2 && beside2 != 0) { ClearDropHover(); PhotosDroppedBeside?.Invoke(beside2, photoIds); return; }
        // Captured before ClearDropHover, for the same reason as above.
        var frame = _dropFrame;
        var shape = _dropShape;
        var pill = _dropOnPill;
        ClearDropHover();
        if (photoIds.Count == 0) return;
        // A shape under the drop takes the photos before any frame does.
        if (shape != null) { PhotosDroppedOnShape?.Invoke(shape, photoIds); return; }
        // frame may be null here when the drop landed on no frame, and the handler receives it
        // that way.
        PhotosDropped?.Invoke(frame, photoIds, pill);
    }
}
