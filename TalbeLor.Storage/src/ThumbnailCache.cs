using System.Security.Cryptography;
using System.Text;

namespace TalbeLor.Storage;

/// <summary>
/// Locates cached photo thumbnails. The cache key changes when the source file's path, size or change time changes.
/// </summary>
public sealed class ThumbnailCache
{
    private readonly string _directory;

    public ThumbnailCache(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalbeLorStudio",
            "thumbnails");
        // The cache directory is created when the cache is built, so the paths returned later
        // always point into a folder that exists.
        System.IO.Directory.CreateDirectory(_directory);
    }

    public string Directory => _directory;

    /// <summary>
    /// This returns only a path and does not check whether the thumbnail exists. It returns null
    /// when the source is missing.
    /// </summary>
    public string? GetCachePath(string sourcePath, int exifOrientation = 1)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        FileInfo info = new(sourcePath);

        // Cache key = path + size + changed time + orientation. If the EXIF orientation changes, the thumbnail changes too.
        string signature = $"{sourcePath.ToLowerInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        // Orientation 1 and values outside 2 to 8 leave no suffix, so they share the same key as a
        // photo without orientation data.
        if (exifOrientation > 1 && exifOrientation <= 8)
        {
            signature += $"|o{exifOrientation}";
        }
        // SHA-1 is used here only to make a fixed-length file name from the key string.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(signature)));

        // Thumbnail format: PNG for sources that may be transparent (PNG/WebP), JPEG otherwise.
        string sourceExtension = Path.GetExtension(sourcePath).ToLowerInvariant();
        string extension = sourceExtension is ".png" or ".webp" ? ".png" : ".jpg";

        return Path.Combine(_directory, hash + extension);
    }

    public bool IsCached(string sourcePath)
    {
        // This checks only the key for the default orientation, so a thumbnail cached for a
        // rotated photo is not found here.
        string? cachePath = GetCachePath(sourcePath);
        return cachePath is not null && File.Exists(cachePath);
    }

    /// <summary>
    /// Path of the focus file stored beside a cached thumbnail.
    /// </summary>
    /// <remarks>
    /// The thumbnail cache path already reflects the original file's path, size, change time and EXIF orientation, so when the
    /// original photo changes (rotated, replaced) the key changes and the focus file is produced again. No separate metadata is needed.
    /// </remarks>
    public static string GetFocusPath(string thumbnailCachePath)
        => Path.ChangeExtension(thumbnailCachePath, ".focus");
}
