using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Baseline TIFF encoder for print files: uncompressed 8-bit RGB (alpha dropped onto white),
/// little-endian, in strips of about 64 KB, with the resolution in pixels per inch and an
/// optional embedded ICC profile, so a RIP reads the intended print size and colour.
/// </summary>
public static class TiffWriter
{
    private const int StripBytes = 64 * 1024;

    private const ushort Short = 3, Long = 4, Rational = 5, Undefined = 7;

    public static void Write(SKBitmap bitmap, Stream stream, int dpi, byte[]? iccProfile)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(stream);
        int width = bitmap.Width, height = bitmap.Height;
        if (width <= 0 || height <= 0) throw new ArgumentException("The bitmap has no pixels.", nameof(bitmap));
        dpi = Math.Max(1, dpi);

        var rowBytes = width * 3;
        var rowsPerStrip = Math.Max(1, StripBytes / rowBytes);
        var strips = (height + rowsPerStrip - 1) / rowsPerStrip;
        var profile = iccProfile is { Length: > 0 } ? iccProfile : null;

        // Layout: header, IFD, the values that do not fit an entry, the profile, then the pixels.
        var entryCount = profile is null ? 13 : 14;
        var ifdSize = 2 + entryCount * 12 + 4;
        var bitsOffset = 8 + ifdSize;
        var xResOffset = bitsOffset + 6;
        var yResOffset = xResOffset + 8;
        var stripOffsetsOffset = yResOffset + 8;
        var stripCountsOffset = stripOffsetsOffset + strips * 4;
        var profileOffset = stripCountsOffset + strips * 4;
        var pixelsOffset = profileOffset + (profile?.Length ?? 0);
        pixelsOffset += pixelsOffset % 2;

        var head = new byte[pixelsOffset];
        var span = head.AsSpan();
        span[0] = (byte)'I';
        span[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 42);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 8);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], (ushort)entryCount);

        var entry = 10;
        void Tag(ushort tag, ushort type, int count, int value)
        {
            var field = head.AsSpan(entry, 12);
            BinaryPrimitives.WriteUInt16LittleEndian(field, tag);
            BinaryPrimitives.WriteUInt16LittleEndian(field[2..], type);
            BinaryPrimitives.WriteUInt32LittleEndian(field[4..], (uint)count);
            // A SHORT value sits in the first two bytes of the value field.
            if (type == Short && count == 1) BinaryPrimitives.WriteUInt16LittleEndian(field[8..], (ushort)value);
            else BinaryPrimitives.WriteUInt32LittleEndian(field[8..], (uint)value);
            entry += 12;
        }

        // Entries must be in ascending tag order.
        Tag(256, Long, 1, width);                        // ImageWidth
        Tag(257, Long, 1, height);                       // ImageLength
        Tag(258, Short, 3, bitsOffset);                  // BitsPerSample 8, 8, 8
        Tag(259, Short, 1, 1);                           // Compression: none
        Tag(262, Short, 1, 2);                           // PhotometricInterpretation: RGB
        Tag(273, Long, strips, strips == 1 ? pixelsOffset : stripOffsetsOffset);
        Tag(277, Short, 1, 3);                           // SamplesPerPixel
        Tag(278, Long, 1, rowsPerStrip);
        Tag(279, Long, strips, strips == 1 ? rowBytes * height : stripCountsOffset);
        Tag(282, Rational, 1, xResOffset);               // XResolution
        Tag(283, Rational, 1, yResOffset);               // YResolution
        Tag(284, Short, 1, 1);                           // PlanarConfiguration: chunky
        Tag(296, Short, 1, 2);                           // ResolutionUnit: inch
        if (profile is not null) Tag(34675, Undefined, profile.Length, profileOffset); // ICC profile
        BinaryPrimitives.WriteUInt32LittleEndian(span[entry..], 0); // no next IFD

        for (var i = 0; i < 3; i++) BinaryPrimitives.WriteUInt16LittleEndian(span[(bitsOffset + i * 2)..], 8);
        foreach (var offset in new[] { xResOffset, yResOffset })
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], (uint)dpi);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(offset + 4)..], 1);
        }
        for (var s = 0; s < strips; s++)
        {
            var rows = Math.Min(rowsPerStrip, height - s * rowsPerStrip);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(stripOffsetsOffset + s * 4)..], (uint)(pixelsOffset + s * rowsPerStrip * rowBytes));
            BinaryPrimitives.WriteUInt32LittleEndian(span[(stripCountsOffset + s * 4)..], (uint)(rows * rowBytes));
        }
        profile?.CopyTo(head, profileOffset);
        stream.Write(head);

        WritePixels(bitmap, stream, rowBytes);
    }

    /// <summary>
    /// Writes the pixels row by row as RGB, read in bands, unpremultiplied and in the bitmap's own
    /// colour space so the values match the embedded profile; transparent pixels fall on white.
    /// </summary>
    private static void WritePixels(SKBitmap bitmap, Stream stream, int rowBytes)
    {
        const int bandRows = 64;
        using var pixmap = bitmap.PeekPixels()
            ?? throw new InvalidOperationException("The bitmap's pixels could not be read.");
        var band = new SKImageInfo(bitmap.Width, bandRows, SKColorType.Rgba8888, SKAlphaType.Unpremul, bitmap.ColorSpace);
        var rgba = new byte[band.BytesSize];
        var row = new byte[rowBytes];
        var handle = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try
        {
            for (var top = 0; top < bitmap.Height; top += bandRows)
            {
                var rows = Math.Min(bandRows, bitmap.Height - top);
                if (!pixmap.ReadPixels(band.WithSize(bitmap.Width, rows), handle.AddrOfPinnedObject(), band.RowBytes, 0, top))
                    throw new InvalidOperationException("The bitmap's pixels could not be read.");
                for (var y = 0; y < rows; y++)
                {
                    var source = y * band.RowBytes;
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var a = rgba[source + x * 4 + 3];
                        for (var c = 0; c < 3; c++)
                        {
                            var v = rgba[source + x * 4 + c];
                            row[x * 3 + c] = a == 255 ? v : (byte)((v * a + 255 * (255 - a) + 127) / 255);
                        }
                    }
                    stream.Write(row);
                }
            }
        }
        finally
        {
            handle.Free();
        }
    }
}
