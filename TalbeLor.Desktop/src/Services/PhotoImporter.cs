using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// Brings photos into an album's gallery, and reads them again when their files change. The
/// files are read off the UI thread; the album is changed on the caller's thread once they are.
/// </summary>
public static class PhotoImporter
{
    /// <summary>What an import did: photos added, ones the album already had, and files that could not be read.</summary>
    public sealed record Result(int Added, int Skipped, int Unreadable);

    /// <summary>
    /// Adds the photos among <paramref name="paths"/> (files and folders) to the album, in the
    /// order found, reporting each file read.
    /// </summary>
    public static async Task<Result> ImportAsync(AlbumSession session, IReadOnlyList<string> paths,
        IProgress<(int Done, int Total)>? progress = null)
    {
        var files = new PhotoImportService().CollectImageFiles(paths.ToArray());
        var known = session.Project.Photos.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fresh = files.Where(f => !known.Contains(f)).ToList();
        var read = await Task.Run(() =>
        {
            var photos = new List<PhotoAsset?>(fresh.Count);
            for (int i = 0; i < fresh.Count; i++)
            {
                photos.Add(Read(fresh[i]));
                progress?.Report((i + 1, fresh.Count));
            }
            return photos;
        });
        var added = read.OfType<PhotoAsset>().ToList();
        session.Project.Photos.AddRange(added);
        return new Result(added.Count, files.Count - fresh.Count, read.Count - added.Count);
    }

    /// <summary>
    /// Reads the album's photos again from their files: every photo, or only those whose file
    /// changed (size or time) since it was last read. Size, turn and date follow the file; the
    /// rating and colour label stay as they were set in the album. Returns the photos read again
    /// and how many files are missing.
    /// </summary>
    public static async Task<(List<PhotoAsset>, int)> ReloadAsync(AlbumSession session, bool everyPhoto)
    {
        var photos = session.Project.Photos.ToList();
        var reread = await Task.Run(() => photos
            .Where(p => File.Exists(p.Path) && (everyPhoto || Changed(p)))
            .Select(p => (Photo: p, Now: Read(p.Path)))
            .Where(r => r.Now is not null)
            .ToList());
        foreach (var (photo, now) in reread)
        {
            photo.WidthPx = now!.WidthPx;
            photo.HeightPx = now.HeightPx;
            photo.Orientation = now.Orientation;
            photo.ExifOrientation = now.ExifOrientation;
            photo.DateTaken = now.DateTaken;
            photo.FileSizeBytes = now.FileSizeBytes;
            photo.FileModifiedUtc = now.FileModifiedUtc;
        }
        return (reread.Select(r => r.Photo).ToList(), photos.Count(p => !File.Exists(p.Path)));
    }

    private static bool Changed(PhotoAsset photo)
    {
        var info = new FileInfo(photo.Path);
        return info.Length != photo.FileSizeBytes || info.LastWriteTimeUtc != photo.FileModifiedUtc;
    }

    /// <summary>A new gallery photo for the file, or null when it is no photo this program can read.</summary>
    private static PhotoAsset? Read(string file)
    {
        try
        {
            if (PhotoMetadataReader.Read(file) is not { } meta) return null;
            var info = new FileInfo(file);
            var photo = new PhotoAsset
            {
                Id = $"photo_{Guid.NewGuid():N}",
                Path = file,
                FileName = Path.GetFileName(file),
                WidthPx = meta.UprightWidth,
                HeightPx = meta.UprightHeight,
                Orientation = meta.Orientation,
                ExifOrientation = meta.ExifOrientation,
                DateTaken = meta.DateTaken,
                Rating = meta.Rating,
                ColorLabel = meta.ColorLabel,
                FileSizeBytes = info.Length,
                FileModifiedUtc = info.LastWriteTimeUtc,
            };
            // Faces, where a detector finds them, become the point the framing keeps in view.
            if (FaceFocus.TryFind(file, out var x, out var y))
                (photo.FocusX, photo.FocusY) = (x, y);
            return photo;
        }
        catch (Exception ex)
        {
            Log.Error("photo could not be read: " + file, ex);
            return null;
        }
    }
}
