using TalbeLor.Core.Models;

namespace TalbeLor.Editor;

/// <summary>
/// The stamp of a photo's source file: its byte size and last-write time. When the stamp has
/// changed, the file was edited and everything read from it (pixel size, orientation, capture
/// date, fingerprint, focus point) has been read again.
/// </summary>
public static class PhotoFileStamp
{
    /// <summary>
    /// Carries the readings of edited files from the live photos onto a restored snapshot, so an
    /// undo or redo step brings back the album's edits without bringing back what an edited file
    /// used to measure. Only a photo of the same id and path whose stamp differs is touched; what
    /// the photographer set (rating, label, pick) stays as the snapshot has it.
    /// </summary>
    public static void CarryOverEditedReadings(IReadOnlyList<PhotoAsset> current, IReadOnlyList<PhotoAsset> restored)
    {
        Dictionary<string, PhotoAsset> live = current
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First());
        foreach (PhotoAsset photo in restored)
        {
            if (!live.TryGetValue(photo.Id, out PhotoAsset? now)
                || !string.Equals(now.Path, photo.Path, StringComparison.Ordinal)
                || (now.FileSizeBytes == photo.FileSizeBytes && now.FileModifiedUtc == photo.FileModifiedUtc))
            {
                continue;
            }

            photo.FileSizeBytes = now.FileSizeBytes;
            photo.FileModifiedUtc = now.FileModifiedUtc;
            photo.WidthPx = now.WidthPx;
            photo.HeightPx = now.HeightPx;
            photo.Orientation = now.Orientation;
            photo.ExifOrientation = now.ExifOrientation;
            photo.DateTaken = now.DateTaken;
            photo.Fingerprint = now.Fingerprint;
            photo.FocusX = now.FocusX;
            photo.FocusY = now.FocusY;
        }
    }
}
