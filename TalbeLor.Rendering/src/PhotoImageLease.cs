using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// A decoded photo handed out by an <see cref="IPhotoImageSource"/>. The bitmap is null when the
/// photo could not be read. Disposing the lease disposes the bitmap only when the lease owns it;
/// a shared cache keeps its bitmaps and hands out leases that do not, and is told when each ends.
/// </summary>
public sealed class PhotoImageLease : IDisposable
{
    private readonly bool _owned;
    private Action? _release;

    public PhotoImageLease(SKBitmap? bitmap, bool owned, Action? release = null)
    {
        Bitmap = bitmap;
        _owned = owned;
        _release = release;
    }

    /// <summary>The upright photo, or null when it could not be decoded.</summary>
    public SKBitmap? Bitmap { get; }

    public void Dispose()
    {
        if (_owned) Bitmap?.Dispose();
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
