using System.Collections.Generic;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Xmp;
using SkiaSharp;
using XmpCore;

namespace TalbeLor.Rendering;

/// <summary>
/// One source photo's header data, with dimensions already turned upright. Values that
/// can't be read fall back to neutral rather than failing.
/// </summary>
public sealed record PhotoMetadata(
    int UprightWidth,
    int UprightHeight,
    int ExifOrientation,
    DateTime? DateTaken,
    int Rating,
    string? ColorLabel)
{
    /// <summary>
    /// A square photo counts as landscape, since only a strictly taller image is portrait.
    /// </summary>
    public string Orientation => UprightWidth < UprightHeight ? "portrait" : "landscape";
}

public static class PhotoMetadataReader
{
    private const string XmpBasic = "http://ns.adobe.com/xap/1.0/";

    /// <summary>
    /// Labels are matched case-insensitively and returned in this spelling; any other label text
    /// reads as no label.
    /// </summary>
    private static readonly string[] Labels = ["Red", "Yellow", "Green", "Blue", "Purple"];

    /// <summary>
    /// Reads what the panels show for one photo. Dimensions and orientation come from
    /// SkiaSharp's codec, which applies the same orientation at every pixel decode, so they
    /// agree with the renderer.
    /// </summary>
    public static PhotoMetadata? Read(string path)
    {
        int storedWidth, storedHeight, orientation;
        using (var codec = SKCodec.Create(path))
        {
            if (codec is null) return null;
            storedWidth = codec.Info.Width;
            storedHeight = codec.Info.Height;
            orientation = (int)codec.EncodedOrigin;
        }
        // Any origin outside the eight EXIF values is treated as upright, so the size is never
        // swapped for an unknown value.
        if (orientation is < 1 or > 8) orientation = 1;

        // EXIF orientations 5 to 8 include a quarter turn, so the stored width and height swap to
        // give the upright size.
        bool quarterTurn = orientation >= 5;
        var date = (DateTime?)null;
        int rating = 0;
        string? label = null;
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(path);
            date = ReadDate(directories);
            (rating, label) = ReadRatingAndLabel(directories);
        }
        catch
        {
            // Unreadable metadata degrades to neutral values; dimensions still report.
        }

        return new PhotoMetadata(
            quarterTurn ? storedHeight : storedWidth,
            quarterTurn ? storedWidth : storedHeight,
            orientation,
            date,
            rating,
            label);
    }

    private static DateTime? ReadDate(IReadOnlyList<global::MetadataExtractor.Directory> directories)
    {
        foreach (var sub in directories.OfType<ExifSubIfdDirectory>())
        {
            // The original capture time comes first, then the digitised time, then the IFD0
            // modification stamp.
            if (sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original))
                return original;
            if (sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out var digitized))
                return digitized;
        }
        foreach (var zeroth in directories.OfType<ExifIfd0Directory>())
            if (zeroth.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var stamp)) return stamp;
        return null;
    }

    private static (int rating, string? label) ReadRatingAndLabel(
        IReadOnlyList<global::MetadataExtractor.Directory> directories)
    {
        int rating = 0;
        string? label = null;

        foreach (var xmp in directories.OfType<XmpDirectory>())
        {
            IXmpMeta? meta = xmp.XmpMeta;
            if (meta is null) continue;
            // A rating that doesn't parse as an integer is skipped; when several XMP blocks are
            // present, the last readable one wins.
            if (meta.DoesPropertyExist(XmpBasic, "Rating") &&
                int.TryParse(meta.GetPropertyString(XmpBasic, "Rating"), out int stars))
            {
                // Out-of-range ratings such as -1 or 7 clamp to 0 or 5.
                rating = Math.Clamp(stars, 0, 5);
            }
            if (meta.DoesPropertyExist(XmpBasic, "Label"))
            {
                string? raw = meta.GetPropertyString(XmpBasic, "Label")?.Trim();
                label = Labels.FirstOrDefault(l => string.Equals(l, raw, StringComparison.OrdinalIgnoreCase));
            }
        }

        // Files without an XMP rating may carry it in the EXIF rating tag instead.
        if (rating == 0)
        {
            // The EXIF rating is only used when XMP gave 0, so an explicit XMP rating of zero
            // still lets EXIF fill it in.
            foreach (var ifd0 in directories.OfType<ExifIfd0Directory>())
                if (ifd0.TryGetInt32(0x4746, out int stars)) rating = Math.Clamp(stars, 0, 5);
        }

        return (rating, label);
    }
}
