/*
 * Produces JPEG thumbnails 360 pixels wide, caching encoded bytes in memory by photo id and on
 * disk at a path the session's thumbnail store supplies. GetAsync returns memory hits at once,
 * otherwise runs LoadOrCreate on the thread pool under a semaphore. Load reuses LoadOrCreate
 * synchronously, bypassing the semaphore. Forget clears memory entries only, leaving disk files.
 */
using System.Collections.Concurrent;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;
using TalbeLor.Storage;
using SkiaSharp;

namespace TalbeLor.Desktop.Services;

public sealed class ThumbnailService : IPhotoImageSource
{
    public const int Width = 360;
    private readonly AlbumSession _session;
    private readonly ConcurrentDictionary<string, byte[]> _bytes = new();
    /// <summary>
    /// Caps concurrent generation at half the processor count, clamped to 2..6: 16 cores give 6, 2
    /// cores give 2.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(Math.Clamp(Environment.ProcessorCount / 2, 2, 6));
    public ThumbnailService(AlbumSession session) => _session = session;

    public async Task<byte[]?> GetAsync(PhotoAsset photo)
    {
        if (_bytes.TryGetValue(photo.Id, out var cached)) return cached;
        await _gate.WaitAsync();
        try { return await Task.Run(() => LoadOrCreate(photo)); }
        finally { _gate.Release(); }
    }

    private byte[]? LoadOrCreate(PhotoAsset photo)
    {
        // Checks again because another caller may have filled the entry while this one waited.
        if (_bytes.TryGetValue(photo.Id, out var cached)) return cached;
        // Failures are logged and return null without caching, so a later call retries.
        try
        {
            var cache = _session.Thumbnails.GetCachePath(photo.Path, photo.ExifOrientation);
            if (cache is null) return null;
            byte[] data;
            if (File.Exists(cache)) data = File.ReadAllBytes(cache);
            else
            {
                using var bmp = ImageOrientationLoader.LoadScaled(photo.Path, Width, null);
                if (bmp is null) return null;
                using var image = SKImage.FromBitmap(bmp);
                using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 85);
                data = encoded.ToArray();
                // Writing to a process- and thread-specific temp name, then moving it over the
                // target, keeps readers from seeing a partial file.
                var tmp = cache + $".{Environment.ProcessId}.{Environment.CurrentManagedThreadId}.tmp";
                File.WriteAllBytes(tmp, data);
                File.Move(tmp, cache, true);
            }
            _bytes[photo.Id] = data;
            return data;
        }
        catch (Exception ex) { Log.Error("thumbnail failed for " + photo.Id, ex); return null; }
    }

    public void Forget(IEnumerable<string> photoIds)
    {
        foreach (var id in photoIds) _bytes.TryRemove(id, out _);
    }

    public PhotoImageLease Load(string path, SKColorSpace? colorSpace)
    {
        var photo = _session.PhotoAtPath(path);
        var data = photo is null ? null : LoadOrCreate(photo);
        return new PhotoImageLease(data is null ? null : SKBitmap.Decode(data), true);
    }
}
