/*
 * An Avalonia control that previews and edits a cover. It renders a scaled copy of the cover to a
 * bitmap on a background task and draws that bitmap centred in the control, with guides and
 * selection marks on top. It turns pointer, wheel and key input into edits on the cover's photo
 * boxes and texts. Each edit raises Changed and calls Redraw, which batches requests through
 * _renderBusy and _renderAgain so that only one background render is in flight. The first item in
 * cover.Items is the main photo frame, whose crop is panned and zoomed; later items are overlays
 * that can be moved, resized, scaled and deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Desktop.Services;
using SkiaSharp;

namespace TalbeLor.Desktop.Views
{
    public sealed class CoverCanvas : Control
    {
        private static readonly IBrush Gold = new SolidColorBrush(Color.FromRgb(242, 194, 62));
        private static readonly IBrush Cyan = new SolidColorBrush(Color.FromRgb(34, 211, 238));
        private static readonly IBrush Magenta = new SolidColorBrush(Color.FromRgb(224, 79, 216));

        private AlbumProject _project;
        private Cover _cover;
        /// <summary>
        /// Every preview render uses this one renderer, and the lock in StartRender keeps those
        /// renders one at a time.
        /// </summary>
        private readonly SpreadRenderer _renderer = new(new PreviewPhotoCache(1600, 471859200L));
        private WriteableBitmap _image;
        /// <summary>
        /// Incremented at each render start; a finished render is shown only if its version is
        /// still the latest, so an older result is dropped.
        /// </summary>
        private int _version;
        /// <summary>
        /// _renderBusy is true while a render is in flight; _renderAgain records that Redraw was
        /// called meanwhile, so one more render follows instead of one per request.
        /// </summary>
        private bool _renderBusy, _renderAgain;

        public bool ShowGuides { get; set; } = true;
        public event Action<TextItem> TextEditRequested;
        public event Action Changed;

        /// <summary>
        /// Holds a PhotoBox or TextItem of the current cover, or null.
        /// </summary>
        object _selected;
        public object Selected { get { return _selected; } }

        public CoverCanvas() { ClipToBounds = true; Focusable = true; }

        public void Show(AlbumProject project, Cover cover)
        {
            _project = project;
            _cover = cover;
            // The selection survives Show only if the item belongs to the new cover, so later
            // gestures cannot edit an item of another cover.
            if (_selected is PhotoBox selectedBox && !cover.Items.Contains(selectedBox)
                || _selected is TextItem selectedText && !cover.Texts.Contains(selectedText))
                _selected = null;
            Redraw();
        }
        public void Select(object item) { _selected = item; InvalidateVisual(); }

        public void Redraw()
        {
            InvalidateVisual();
            // The overlays repaint at once, but rendering waits until the control is at least 10
            // pixels wide; OnSizeChanged calls Redraw again once it is.
            if (_project == null || _cover == null || Bounds.Width < 10) return;
            if (_renderBusy) { _renderAgain = true; return; }
            StartRender();
        }

        void StartRender()
        {
            if (_project == null || _cover == null) return;
            _renderBusy = true;
            var rect = Display();
            var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
            // Device pixels of the display rect per cover pixel, clamped to [0.01, 1] so the
            // preview never exceeds the cover's own resolution. Example: a 500-pixel rect at
            // scaling 2 with a 4000 px cover gives 0.25.
            var scale = Math.Clamp(rect.Width * scaling / Math.Max(1, _cover.WidthPx), 0.01, 1d);
            // The background task works on the Cover built by Scaled and on the project captured
            // in a local, not on the fields.
            var draft = Scaled(_cover, scale);
            var project = _project;
            var version = ++_version;
            _ = Task.Run(() =>
            {
                SKBitmap bitmap = null;
                try
                {
                    lock (_renderer)
                        bitmap = _renderer.RenderCover(project, draft, new ExportOptions(), new List<string>());
                }
                catch (Exception ex)
                {
                    // A failed render leaves bitmap null, but the post below still runs, so
                    // _renderBusy is cleared.
                    Log.Error("cover preview failed", ex);
                }
                Dispatcher.UIThread.Post(() =>
                {
                    // The SKBitmap is disposed after the post whether or not it was shown;
                    // ToAvalonia also receives the previous image.
                    using (bitmap)
                        if (bitmap != null && version == _version)
                        {
                            _image = BitmapBridge.ToAvalonia(bitmap, _image);
                            InvalidateVisual();
                        }
                    _renderBusy = false;
                    // A redraw requested during the render starts one more render from the current
                    // state.
                    if (_renderAgain) { _renderAgain = false; StartRender(); }
                });
            });
        }

        /// <summary>
        /// Pixel size and Dpi are multiplied by the same scale and kept at least 1; background,
        /// items and texts are taken through their Clone methods.
        /// </summary>
        static Cover Scaled(Cover cover, double scale) => new()
        {
            WidthPx = Math.Max(1, (int)Math.Round(cover.WidthPx * scale)),
            HeightPx = Math.Max(1, (int)Math.Round(cover.HeightPx * scale)),
            Dpi = Math.Max(1, cover.Dpi * scale),
            Background = cover.Background.Clone(),
            Items = cover.Items.Select(b => b.Clone()).ToList(),
            Texts = cover.Texts.Select(t => t.Clone()).ToList()
        };

        /// <summary>
        /// Fits the cover's millimetre size inside the control, leaving a 16-pixel margin on each
        /// side, and centres it. Example: a 832x632 control and a 400x300 mm cover give scale
        /// min(800/400, 600/300) = 2, a rect of 800x600 at (16,16). With no cover or a non-positive
        /// size, the result is an empty rect.
        /// </summary>
        Rect Display()
        {
            if (_cover == null || _cover.WidthMm <= 0 || _cover.HeightMm <= 0) return default;
            var scale = Math.Min(Math.Max(0d, Bounds.Width - 32) / _cover.WidthMm, Math.Max(0d, Bounds.Height - 32) / _cover.HeightMm);
            double width = _cover.WidthMm * scale, height = _cover.HeightMm * scale;
            return new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
        }
        /// <summary>
        /// Screen pixels per millimetre; 1 when there is no cover or its width is not positive.
        /// </summary>
        double PxPerMm => _cover is { WidthMm: > 0 } ? Display().Width / _cover.WidthMm : 1d;

        Rect ScreenRect(double x, double y, double w, double h)
        {
            var rect = Display(); var scale = PxPerMm;
            return new Rect(rect.X + x * scale, rect.Y + y * scale, w * scale, h * scale);
        }
        Rect TextRect(TextItem text) => ScreenRect(text.XMm, text.YMm, EditorBridge.TextWidthMm(text), EditorBridge.TextHeightMm(text));

        /// <summary>
        /// The first item is the main photo frame; every item after it is an overlay.
        /// </summary>
        PhotoBox Photo => _cover?.Items.FirstOrDefault();
        IEnumerable<PhotoBox> Overlays => _cover?.Items.Skip(1) ?? Array.Empty<PhotoBox>();

        protected override void OnSizeChanged(SizeChangedEventArgs e) { base.OnSizeChanged(e); Redraw(); }

        public override void Render(DrawingContext context)
        {
            // Draw order: backdrop, a shadow shifted 3 px down, the preview stretched to the cover
            // rect (white until a bitmap exists), guides clipped to the cover, then selection
            // marks.
            context.FillRectangle(new SolidColorBrush(Color.FromRgb(18, 20, 24)), new Rect(Bounds.Size));
            if (_cover == null) return;
            var rect = Display();
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)), null, rect.Translate(new Vector(0, 3)).Inflate(2));
            if (_image is { }) context.DrawImage(_image, new Rect(0, 0, _image.PixelSize.Width, _image.PixelSize.Height), rect);
            else context.FillRectangle(Brushes.White, rect);
            if (ShowGuides)
            {
                using (context.PushClip(rect))
                {
                    var pen = new Pen(Magenta, 1, lineJoin: PenLineJoin.Miter);
                    foreach (var guide in _cover.Guides)
                    {
                        // The guide position in millimetres becomes pixels measured from the
                        // rect's left or top edge.
                        var p = guide.PositionMm * PxPerMm;
                        if (guide.Vertical) context.DrawLine(pen, new Point(rect.X + p, rect.Top), new Point(rect.X + p, rect.Bottom));
                        else context.DrawLine(pen, new Point(rect.Left, rect.Y + p), new Point(rect.Right, rect.Y + p));
                    }
                    var safe = _cover.SafeRectMm;
                    if (safe != null) context.DrawRectangle(null, new Pen(Cyan, 1.5, new DashStyle(new double[] { 6, 4 }, 0), lineJoin: PenLineJoin.Miter), ScreenRect(safe.XMm, safe.YMm, safe.WidthMm, safe.HeightMm));
                    var frame = _cover.PhotoRectMm;
                    if (frame != null) context.DrawRectangle(null, new Pen(Gold, 1, new DashStyle(new double[] { 2, 3 }, 0), lineJoin: PenLineJoin.Miter), ScreenRect(frame.XMm, frame.YMm, frame.WidthMm, frame.HeightMm));
                }
            }
            switch (_selected)
            {
                case PhotoBox box:
                    var r = ScreenRect(box.XMm, box.YMm, box.WidthMm, box.HeightMm);
                    context.DrawRectangle(null, new Pen(Gold, 2, lineJoin: PenLineJoin.Miter), r);
                    // Handles are 9x9 squares centred on each corner; CornerAt accepts a press
                    // within 9 px on each axis, a wider area than the drawn square.
                    foreach (var p in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
                        context.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1, lineJoin: PenLineJoin.Miter), new Rect(p.X - 4.5, p.Y - 4.5, 9, 9));
                    break;
                case TextItem text:
                    context.DrawRectangle(null, new Pen(Gold, 1.5, new DashStyle(new double[] { 4, 3 }, 0), lineJoin: PenLineJoin.Miter), TextRect(text).Inflate(4));
                    break;
            }
        }

        /// <summary>
        /// Returns "LT", "RT", "LB" or "RB" for a corner handle under the point, and only while a
        /// PhotoBox is selected.
        /// </summary>
        string CornerAt(Point p)
        {
            if (_selected is not PhotoBox box) return null;
            var r = ScreenRect(box.XMm, box.YMm, box.WidthMm, box.HeightMm);
            foreach (var (name, point) in new[] { ("LT", r.TopLeft), ("RT", r.TopRight), ("LB", r.BottomLeft), ("RB", r.BottomRight) })
                if (Math.Abs(point.X - p.X) <= 9 && Math.Abs(point.Y - p.Y) <= 9) return name;
            return null;
        }

        /// <summary>
        /// _gesture is "", "move", "resize" or "pan". _start keeps position and size at press and
        /// _startCrop the crop offsets, so every move is computed from the press point rather than
        /// summed per event.
        /// </summary>
        string _gesture = "", _handle = "";
        Point _pressAt;
        (double, double, double, double) _start;
        (double, double) _startCrop;

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            Focus();
            if (_cover == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            var p = e.GetPosition(this);
            _pressAt = p; _gesture = "";
            var corner = CornerAt(p);
            // Hit priority: a corner handle of the selected box, then the topmost text (last in
            // the list, 3 px tolerance), then the topmost overlay, then the main frame if it holds
            // a photo; anything else clears the selection.
            if (corner != null && _selected is PhotoBox resize) { _gesture = "resize"; _handle = corner; _start = (resize.XMm, resize.YMm, resize.WidthMm, resize.HeightMm); }
            else if (_cover.Texts.LastOrDefault(t => TextRect(t).Inflate(3).Contains(p)) is { } text)
            {
                _selected = text;
                // A double click on a text raises TextEditRequested and returns before the pointer
                // is captured; a single click starts a move.
                if (e.ClickCount == 2) { TextEditRequested?.Invoke(text); return; }
                else { _gesture = "move"; _start = (text.XMm, text.YMm, 0, 0); }
            }
            else if (Overlays.LastOrDefault(b => ScreenRect(b.XMm, b.YMm, b.WidthMm, b.HeightMm).Contains(p)) is { } overlay)
            { _selected = overlay; _gesture = "move"; _start = (overlay.XMm, overlay.YMm, overlay.WidthMm, overlay.HeightMm); }
            else if (Photo is { PhotoId: not null } frame && ScreenRect(frame.XMm, frame.YMm, frame.WidthMm, frame.HeightMm).Contains(p))
            {
                _selected = null;
                // A double click on the frame replaces its crop with a new Crop and returns
                // without starting a pan.
                if (e.ClickCount == 2) { frame.Crop = new(); Changed?.Invoke(); Redraw(); return; }
                // AnchorCrop runs before the start offsets are read, so the pan starts from the
                // anchored crop.
                if (_project != null) SpreadView.AnchorCrop(_project, frame);
                _gesture = "pan"; _startCrop = (frame.Crop.OffsetX, frame.Crop.OffsetY);
            }
            else _selected = null;
            // Capture keeps move and release events coming while the pointer is outside the
            // control.
            e.Pointer.Capture(this);
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_gesture == "" || _cover == null) return;
            var scale = PxPerMm;
            var p = e.GetPosition(this);
            // Pixel deltas become millimetres. Example: at 2 px per mm, a 30 px drag right gives
            // dx = 15.
            var dx = (p.X - _pressAt.X) / scale;
            var dy = (p.Y - _pressAt.Y) / scale;
            switch (_gesture)
            {
                case "move":
                    if (_selected is TextItem text) { text.XMm = _start.Item1 + dx; text.YMm = _start.Item2 + dy; }
                    else if (_selected is PhotoBox moved) { moved.XMm = _start.Item1 + dx; moved.YMm = _start.Item2 + dy; }
                    break;
                case "resize" when _selected is PhotoBox box:
                    // The box is copied into an ElementItem for OverlayGestures and the result
                    // copied back; the last argument is true unless Shift is held.
                    var element = new ElementItem { XMm = box.XMm, YMm = box.YMm, WidthMm = box.WidthMm, HeightMm = box.HeightMm };
                    OverlayGestures.ResizeElement(element, _start, _handle, dx, dy, !e.KeyModifiers.HasFlag(KeyModifiers.Shift));
                    (box.XMm, box.YMm, box.WidthMm, box.HeightMm) = (element.XMm, element.YMm, element.WidthMm, element.HeightMm);
                    break;
                case "pan" when Photo is { } frame:
                    // Pan takes a Spread and a map from item Id to start offsets, so the frame is
                    // wrapped in a temporary one of each.
                    var spread = new Spread { Items = new List<PhotoBox> { frame } };
                    FrameGestures.Pan(spread, new Dictionary<string, (double, double)> { [frame.Id] = _startCrop }, dx, dy, frame.WidthMm, frame.HeightMm);
                    break;
            }
            // Every pointer move during a gesture raises Changed and asks for a render; Redraw's
            // batching keeps renders from piling up.
            Changed?.Invoke(); Redraw();
        }

        /// <summary>
        /// Release ends the gesture but keeps the selection.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e) { base.OnPointerReleased(e); _gesture = ""; e.Pointer.Capture(null); }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            if (_cover == null) return;
            var p = e.GetPosition(this);
            if (_selected is PhotoBox box && ScreenRect(box.XMm, box.YMm, box.WidthMm, box.HeightMm).Contains(p))
            {
                var element = new ElementItem { XMm = box.XMm, YMm = box.YMm, WidthMm = box.WidthMm, HeightMm = box.HeightMm };
                // Each wheel step scales by 1.04, or 1.01 with Shift, raised to Delta.Y so a
                // negative delta shrinks. Example: Delta.Y = 2 gives 1.0816. Twice the cover width
                // is passed as the limit.
                OverlayGestures.ScaleElement(element, Math.Pow(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 1.01 : 1.04, e.Delta.Y), _cover.WidthMm * 2);
                (box.XMm, box.YMm, box.WidthMm, box.HeightMm) = (element.XMm, element.YMm, element.WidthMm, element.HeightMm);
            }
            else if (Photo is { PhotoId: not null } frame && ScreenRect(frame.XMm, frame.YMm, frame.WidthMm, frame.HeightMm).Contains(p))
            {
                if (_project != null) SpreadView.AnchorCrop(_project, frame);
                // Without a selected box under the pointer, the wheel zooms the main frame's crop
                // after anchoring it.
                FrameGestures.ZoomCrop(frame, Math.Pow(1.04, e.Delta.Y));
            }
            else return;
            e.Handled = true;
            Changed?.Invoke(); Redraw();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((e.Key == Key.Delete || e.Key == Key.Back) && _cover != null && _selected != null)
            {
                if (_selected is TextItem text) _cover.Texts.Remove(text);
                else if (_selected is PhotoBox box && box != Photo) _cover.Items.Remove(box);
                _selected = null;
                Changed?.Invoke(); Redraw(); e.Handled = true;
            }
        }
    }
}
