using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Render-on-demand images for content that has NO backing file on disk —
/// a spread's composed collage and the album cover.
///
/// They render the SAME pipeline as export (<see cref="SpreadRenderer"/>), off
/// the UI thread, downscaled to the measured display size.
///
/// State is explicit rather than implicit: the window rebuilds this on every
/// session, so nothing cached survives into a new album.
/// </summary>
public sealed class CollagePreviews
{
    private AlbumSession? _session;
    private ThumbnailService? _thumbnails;
    private readonly Dictionary<string, (Bitmap Bitmap, int Width)> _cache = new();
    private (Bitmap Bitmap, int Height)? _cover;
    private readonly SemaphoreSlim _gate = new(2);
    private int _generation;

    /// <summary>New album loaded — nothing cached may cross the boundary.</summary>
    public void Reset(AlbumSession session, ThumbnailService thumbnails)
    {
        _session = session;
        _thumbnails = thumbnails;
        Forget(null);
    }

    /// <summary>Drop one spread's cached render, or all of them.</summary>
    public void Forget(string? spreadId = null)
    {
        if (spreadId is null)
        {
            _cache.Clear();
            _cover = null;
            _generation++;   // in-flight collage renders resolve into the new epoch
            return;
        }
        _cache.Remove(spreadId);
    }

    /// <summary>
    /// Synchronous, NON-rendering lookup: the cover bitmap if it is already
    /// cached and large enough for <paramref name="pixelHeight"/>. Lets the
    /// stage bind the cover without awaiting, so the FIRST show of the cover
    /// does not reset zoom when the render resolves a beat later (the Cover
    /// module needs it to preview its edits in place).
    /// </summary>
    public Bitmap? CachedCover(int pixelHeight)
        => _cover is { } c && c.Height >= pixelHeight * 0.9 ? c.Bitmap : null;

    /// <summary>The album cover, rendered to fit <paramref name="pixelHeight"/>.</summary>
    public async Task<Bitmap?> GetCoverAsync(int pixelHeight)
    {
        if (CachedCover(pixelHeight) is { } cached) return cached;
        if (_session is { Project: { Cover: { WidthPx: > 0, HeightPx: > 0 } c } } session
            && _thumbnails is { } thumbnails)
        {
            var generation = _generation;
            var project    = session.Project;
            // Scale the cover's OWN pixel dimensions — a 30/28 wrap or a
            // Spine's fixed width must not be squeezed into a cover-shaped
            // box, or the rendered spine is no longer the real print width.
            double scale = Math.Min(1.0, (double)pixelHeight / c.HeightPx);
            var draft = new Cover
            {
                WidthPx  = Math.Max(1, (int)(c.WidthPx  * scale)),
                HeightPx = Math.Max(1, (int)(c.HeightPx * scale)),
                Dpi      = Math.Max(1, c.Dpi * scale),
                Background = c.Background.Clone(),
                Items    = c.Items.Select(b => b.Clone()).ToList(),
                Texts    = c.Texts.Select(t => t.Clone()).ToList(),
            };
            // At most two renders run at once across covers and spreads; the semaphore is always
            // released in finally, including on failure or a stale result.
            await _gate.WaitAsync();
            try
            {
                var bmp = await Task.Run(() =>
                    new SpreadRenderer(thumbnails).RenderCover(project, draft, new ExportOptions(), new List<string>()));
                using (bmp)
                {
                    // Both checks are needed: Forget(null) bumps _generation without changing the
                    // session, while Reset always bumps it too, so a render that started before
                    // either call is dropped here instead of repopulating the cleared cover.
                    if (generation != _generation || !ReferenceEquals(session, _session))
                        return null;   // stale render — a newer one or a new project already owns this
                    // The Avalonia bitmap is built on the UI thread; the Skia bitmap is disposed
                    // afterwards when the using block exits.
                    var avalonia = await Dispatcher.UIThread.InvokeAsync(() => BitmapBridge.ToAvalonia(bmp));
                    // The height stored is the requested one, not the rendered one, which can be
                    // smaller when the cover itself is shorter.
                    _cover = (avalonia, pixelHeight);
                    return avalonia;
                }
            }
            catch (Exception ex) { Log.Error("cover preview failed", ex); return null; }
            finally { _gate.Release(); }
        }
        return null;
    }

    /// <summary>
    /// Synchronous, NON-rendering lookup: the cached bitmap if it is already
    /// at least as sharp as this display needs. The window binds a spread's
    /// collage without awaiting, so the result is already in place when the
    /// stage builds — one effective update, no flash, and (critically) the
    /// ZoomableImage rebinds once rather than resetting zoom twice.
    /// </summary>
    public Bitmap? Cached(Spread spread, int pixelWidth)
        => _cache.TryGetValue(spread.Id, out var e) && e.Width >= pixelWidth * 0.9
            ? e.Bitmap
            : null;

    /// <summary>
    /// The spread composed ONCE, as a SINGLE image spanning the whole
    /// multi‑page spread exactly like the exported album PDF — not per-page
    /// tiles. One image means one navigator scales it as a whole and the
    /// pages read as one continuous album spread.
    /// </summary>
    public async Task<Bitmap?> GetAsync(Spread spread, int pixelWidth)
    {
        if (Cached(spread, pixelWidth) is { } cached) return cached;
        if (_session is not { } session || _thumbnails is not { } thumbnails) return null;
        var generation = _generation;
        var project    = session.Project;
        // The render reads this copy off the UI thread, so later edits to the spread cannot change
        // it mid-render.
        var spreadCopy = spread.Clone();
        await _gate.WaitAsync();
        try
        {
            var bmp = await Task.Run(() =>
                new SpreadRenderer(thumbnails).RenderPreview(project, spreadCopy, pixelWidth));
            using (bmp)
            {
                // A render started before Forget(null) or Reset must not write into the fresh
                // cache; the bitmap is still disposed by the using block on this early return.
                if (generation != _generation || !ReferenceEquals(_session, session))
                    return null;
                var avalonia = await Dispatcher.UIThread.InvokeAsync(() => BitmapBridge.ToAvalonia(bmp));
                _cache[spread.Id] = (avalonia, pixelWidth);
                return avalonia;
            }
        }
        catch (Exception ex) { Log.Error("collage preview failed for " + spread.Id, ex); return null; }
        finally { _gate.Release(); }
    }
}
