using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;
using TalbeLor.Core.Models;
using Xunit;

namespace TalbeLor.Tests.Rendering;

/// <summary>Photos and albums the rendering tests draw with SkiaSharp in a temporary folder.</summary>
internal sealed class Samples : IDisposable
{
    public static readonly SKColor Red = new(220, 30, 30), Blue = new(30, 80, 200);

    public string Dir { get; } = Directory.CreateTempSubdirectory("talbelor-rendering-").FullName;

    /// <summary>A JPEG filled with <paramref name="left"/>, its right half <paramref name="right"/>
    /// when given, with extra APP segments placed after the start marker.</summary>
    public string Photo(string name, int width, int height, SKColor left, SKColor? right = null, params byte[][] segments)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(left);
        if (right is { } r) bitmap.Erase(r, SKRectI.Create(width / 2, 0, width - width / 2, height));
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 95);
        var jpeg = data.ToArray();
        var path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, [.. jpeg[..2], .. segments.SelectMany(s => s), .. jpeg[2..]]);
        return path;
    }

    /// <summary>
    /// "Test album": 100 × 80 mm pages (200 mm spreads) at 100 DPI with 3 mm bleed. Each spread
    /// has a blue background and the red photo in a 60 × 45 mm box at (10, 10); the cover is
    /// 500 × 300 px at 150 DPI with the photo in its right half.
    /// </summary>
    public AlbumProject Album(int spreads = 3)
    {
        var project = new AlbumProject { ProjectName = "Test album", Album = AlbumSettings.CreateForPageSize(100, 80, 100) };
        project.Photos.Add(new PhotoAsset { Id = "p1", Path = Photo("red.jpg", 600, 450, Red), FileName = "red.jpg", WidthPx = 600, HeightPx = 450 });
        for (var i = 1; i <= spreads; i++)
        {
            var spread = new Spread { Id = $"s{i}", Index = i };
            spread.Background.Whole = new PageFill { Kind = "solid", Color1 = "#1E50C8" };
            spread.Items.Add(new PhotoBox { Id = $"b{i}", PhotoId = "p1", XMm = 10, YMm = 10, WidthMm = 60, HeightMm = 45 });
            project.Spreads.Add(spread);
        }
        project.Cover = new Cover { WidthPx = 500, HeightPx = 300, Dpi = 150 };
        project.Cover.Items.Add(new PhotoBox { Id = "cover_photo", PhotoId = "p1", XMm = 45, YMm = 0, WidthMm = 40, HeightMm = 50.8 });
        return project;
    }

    /// <summary>An APP1 EXIF segment with the orientation and the original date.</summary>
    public static byte[] Exif(ushort orientation, string dateTaken)
    {
        var tiff = new byte[76];
        "II*\0"u8.CopyTo(tiff);
        BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(4), 8);
        void Entry(int at, ushort tag, ushort type, int count, int value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at), tag);
            BinaryPrimitives.WriteUInt16LittleEndian(tiff.AsSpan(at + 2), type);
            BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 4), count);
            BinaryPrimitives.WriteInt32LittleEndian(tiff.AsSpan(at + 8), value);
        }
        tiff[8] = 2;
        Entry(10, 0x0112, 3, 1, orientation);     // Orientation
        Entry(22, 0x8769, 4, 1, 38);              // Exif IFD at 38
        tiff[38] = 1;
        Entry(40, 0x9003, 2, 20, 56);             // DateTimeOriginal at 56
        Encoding.ASCII.GetBytes(dateTaken, tiff.AsSpan(56));
        return Segment(0xE1, [.. "Exif\0\0"u8, .. tiff]);
    }

    /// <summary>An APP1 XMP segment with the rating and colour label.</summary>
    public static byte[] Xmp(string rating, string label) => Segment(0xE1, Encoding.UTF8.GetBytes(
        "http://ns.adobe.com/xap/1.0/\0<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
        + $"<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\" xmp:Rating=\"{rating}\" xmp:Label=\"{label}\"/>"
        + "</rdf:RDF></x:xmpmeta>"));

    private static byte[] Segment(byte marker, byte[] payload) =>
        [0xFF, marker, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2), .. payload];

    /// <summary>A decoded picture converted to sRGB through its embedded profile.</summary>
    public static SKBitmap Decode(string path) => Decode(File.ReadAllBytes(path));

    public static SKBitmap Decode(byte[] encoded)
    {
        using var codec = SKCodec.Create(new MemoryStream(encoded));
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
        var bitmap = new SKBitmap(info);
        Assert.Equal(SKCodecResult.Success, codec.GetPixels(info, bitmap.GetPixels()));
        return bitmap;
    }

    /// <summary>A pixel of a bitmap in the sRGB colour space, whatever space it is in.</summary>
    public static SKColor Srgb(SKBitmap bitmap, int x, int y)
    {
        using var one = new SKBitmap(new SKImageInfo(1, 1, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb()));
        using var source = bitmap.PeekPixels();
        Assert.True(source.ReadPixels(one.Info, one.GetPixels(), one.RowBytes, x, y));
        return one.GetPixel(0, 0);
    }

    /// <summary>An RGB value encoded in <paramref name="space"/>, seen in sRGB.</summary>
    public static SKColor Srgb(byte r, byte g, byte b, SKColorSpace space)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(1, 1, SKColorType.Rgba8888, SKAlphaType.Premul, space));
        Marshal.Copy(new byte[] { r, g, b, 255 }, 0, bitmap.GetPixels(), 4);
        return Srgb(bitmap, 0, 0);
    }

    public static void Near(SKColor expected, SKColor actual, int tolerance = 10) =>
        Assert.True(Math.Abs(expected.Red - actual.Red) <= tolerance && Math.Abs(expected.Green - actual.Green) <= tolerance
            && Math.Abs(expected.Blue - actual.Blue) <= tolerance, $"expected {expected}, got {actual}");

    /// <summary>The entries of a little-endian TIFF's first IFD: tag → (count, value or offset).</summary>
    public static Dictionary<int, (int Count, int Value)> TiffTags(byte[] tiff)
    {
        var ifd = BinaryPrimitives.ReadInt32LittleEndian(tiff.AsSpan(4));
        var tags = new Dictionary<int, (int, int)>();
        for (var i = 0; i < BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(ifd)); i++)
        {
            var at = ifd + 2 + i * 12;
            var type = BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(at + 2));
            var count = BinaryPrimitives.ReadInt32LittleEndian(tiff.AsSpan(at + 4));
            tags[BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(at))] = (count,
                type == 3 && count == 1 ? BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(at + 8)) : BinaryPrimitives.ReadInt32LittleEndian(tiff.AsSpan(at + 8)));
        }
        return tags;
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
