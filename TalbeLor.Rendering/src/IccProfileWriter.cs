using System.Buffers.Binary;
using System.Text;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// ICC profiles for the export colour spaces, to embed in files whose encoder does not tag them
/// itself (TIFF). <see cref="FromSkia"/> takes the sRGB profile Skia writes into the JPEG
/// exports; <see cref="For"/> builds a version 2.1 display profile from the published definition
/// of the space: its primaries and white point (chromaticities), its tone curve, and the
/// Bradford adaptation to the D50 connection space.
/// </summary>
public static class IccProfileWriter
{
    /// <summary>D50, the ICC connection-space illuminant (ICC.1 7.2.16).</summary>
    private static readonly double[] D50 = [0.9642, 1.0, 0.8249];

    /// <summary>The Bradford cone-response matrix used for chromatic adaptation.</summary>
    private static readonly double[,] Bradford =
    {
        { 0.8951, 0.2664, -0.1614 },
        { -0.7502, 1.7135, 0.0367 },
        { 0.0389, -0.0685, 1.0296 },
    };

    /// <summary>
    /// The profile Skia embeds for this space when it encodes a JPEG. Null when it embeds none,
    /// and for every space but sRGB: only that one Skia names, the others carry an anonymous
    /// "Google/Skia/…" description that prepress tools cannot tell apart.
    /// </summary>
    public static byte[]? FromSkia(ExportColorSpace space)
    {
        if (!space.ToSkia().IsSrgb) return null;
        var info = new SKImageInfo(1, 1, SKColorType.Rgba8888, SKAlphaType.Premul, space.ToSkia());
        using var bitmap = new SKBitmap(info);
        bitmap.Erase(SKColors.White);
        using var pixels = bitmap.PeekPixels();
        using var data = pixels?.Encode(new SKJpegEncoderOptions(90, SKJpegEncoderDownsample.Downsample444, SKJpegEncoderAlphaOption.Ignore));
        return data is null ? null : IccFromJpeg(data.ToArray());
    }

    /// <summary>The profile of the space built from its published definition.</summary>
    public static byte[] For(ExportColorSpace space) => space switch
    {
        // Adobe RGB (1998) 4.3.1.2: gamma 563/256, primaries (0.64, 0.33), (0.21, 0.71), (0.15, 0.06), D65.
        ExportColorSpace.AdobeRgb => Build(space.DisplayName(),
            [0.64, 0.33, 0.21, 0.71, 0.15, 0.06], Gamma(563.0 / 256)),
        // IEC 61966-2-1: the piecewise sRGB curve, primaries (0.64, 0.33), (0.30, 0.60), (0.15, 0.06), D65.
        _ => Build(space.DisplayName(),
            [0.64, 0.33, 0.30, 0.60, 0.15, 0.06], SrgbCurve()),
    };

    /// <summary>Joins the ICC_PROFILE APP2 chunks of a JPEG in their sequence order.</summary>
    private static byte[]? IccFromJpeg(byte[] jpeg)
    {
        var chunks = new SortedDictionary<int, byte[]>();
        var signature = "ICC_PROFILE\0"u8;
        var offset = 2;
        while (offset + 4 <= jpeg.Length && jpeg[offset] == 0xFF && jpeg[offset + 1] is not (0xDA or 0xD9))
        {
            var length = (jpeg[offset + 2] << 8) | jpeg[offset + 3];
            if (length < 2 || offset + 2 + length > jpeg.Length) break;
            var payload = jpeg.AsSpan(offset + 4, length - 2);
            // Each chunk: signature, its 1-based number, the chunk count, then its share of the profile.
            if (jpeg[offset + 1] == 0xE2 && payload.Length > signature.Length + 2 && payload.StartsWith(signature))
                chunks[payload[signature.Length]] = payload[(signature.Length + 2)..].ToArray();
            offset += 2 + length;
        }
        return chunks.Count == 0 ? null : chunks.Values.SelectMany(c => c).ToArray();
    }

    private static byte[] Build(string description, double[] primaries, byte[] curve)
    {
        double[] white = [0.3127, 0.3290];
        var colorants = AdaptToD50(ToXyz(primaries, white), white);
        var whiteXyz = new[] { white[0] / white[1], 1.0, (1 - white[0] - white[1]) / white[1] };

        var tags = new List<(string Signature, byte[] Data)>
        {
            ("desc", Description(description)),
            ("cprt", Text("No copyright, use freely")),
            ("wtpt", Xyz(whiteXyz)),
            ("rXYZ", Xyz([colorants[0, 0], colorants[1, 0], colorants[2, 0]])),
            ("gXYZ", Xyz([colorants[0, 1], colorants[1, 1], colorants[2, 1]])),
            ("bXYZ", Xyz([colorants[0, 2], colorants[1, 2], colorants[2, 2]])),
            ("rTRC", curve),
            ("gTRC", curve),
            ("bTRC", curve),
        };

        using var body = new MemoryStream();
        var table = new List<(string Signature, int Offset, int Size)>();
        var dataStart = 128 + 4 + tags.Count * 12;
        foreach (var (signature, data) in tags)
        {
            // The three tone-curve tags share one copy of the curve, as ICC allows.
            var shared = tags.FindIndex(t => ReferenceEquals(t.Data, data));
            if (shared < table.Count)
            {
                table.Add((signature, table[shared].Offset, table[shared].Size));
                continue;
            }
            table.Add((signature, dataStart + (int)body.Length, data.Length));
            body.Write(data);
            // Every tag starts on a four-byte boundary.
            while (body.Length % 4 != 0) body.WriteByte(0);
        }

        var profile = new byte[dataStart + body.Length];
        var span = profile.AsSpan();
        BinaryPrimitives.WriteInt32BigEndian(span, profile.Length);
        BinaryPrimitives.WriteInt32BigEndian(span[8..], 0x02100000);
        Encoding.ASCII.GetBytes("mntrRGB XYZ ", span[12..]);
        // Creation date 2000-01-01 00:00:00, fixed so a profile is the same bytes on every export.
        BinaryPrimitives.WriteUInt16BigEndian(span[24..], 2000);
        BinaryPrimitives.WriteUInt16BigEndian(span[26..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(span[28..], 1);
        Encoding.ASCII.GetBytes("acsp", span[36..]);
        for (var i = 0; i < 3; i++) BinaryPrimitives.WriteInt32BigEndian(span[(68 + i * 4)..], Fixed(D50[i]));
        BinaryPrimitives.WriteInt32BigEndian(span[128..], table.Count);
        for (var i = 0; i < table.Count; i++)
        {
            var entry = span[(132 + i * 12)..];
            Encoding.ASCII.GetBytes(table[i].Signature, entry);
            BinaryPrimitives.WriteInt32BigEndian(entry[4..], table[i].Offset);
            BinaryPrimitives.WriteInt32BigEndian(entry[8..], table[i].Size);
        }
        body.ToArray().CopyTo(profile, dataStart);
        return profile;
    }

    /// <summary>
    /// The RGB-to-XYZ matrix of three primaries (x, y pairs) under a white point: each primary's
    /// XYZ, scaled so that full RGB gives the white with Y = 1.
    /// </summary>
    private static double[,] ToXyz(double[] xy, double[] white)
    {
        var m = new double[3, 3];
        for (var c = 0; c < 3; c++)
        {
            double x = xy[c * 2], y = xy[c * 2 + 1];
            m[0, c] = x / y;
            m[1, c] = 1;
            m[2, c] = (1 - x - y) / y;
        }
        var w = new[] { white[0] / white[1], 1.0, (1 - white[0] - white[1]) / white[1] };
        var s = Multiply(Invert(m), w);
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                m[r, c] *= s[c];
        return m;
    }

    /// <summary>Bradford adaptation of an RGB-to-XYZ matrix from its white to D50.</summary>
    private static double[,] AdaptToD50(double[,] toXyz, double[] white)
    {
        var source = Multiply(Bradford, [white[0] / white[1], 1.0, (1 - white[0] - white[1]) / white[1]]);
        var target = Multiply(Bradford, D50);
        var scale = new double[3, 3];
        for (var i = 0; i < 3; i++) scale[i, i] = target[i] / source[i];
        return Multiply(Multiply(Invert(Bradford), Multiply(scale, Bradford)), toXyz);
    }

    private static byte[] Xyz(double[] xyz)
    {
        var data = new byte[20];
        Encoding.ASCII.GetBytes("XYZ ", data);
        for (var i = 0; i < 3; i++) BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(8 + i * 4), Fixed(xyz[i]));
        return data;
    }

    /// <summary>A one-entry curve: a pure power law, the exponent as u8Fixed8.</summary>
    private static byte[] Gamma(double gamma)
    {
        var data = new byte[14];
        Encoding.ASCII.GetBytes("curv", data);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12), (ushort)Math.Round(gamma * 256));
        return data;
    }

    /// <summary>The sRGB curve sampled at 1024 points: linear toe, then the 2.4 power segment.</summary>
    private static byte[] SrgbCurve()
    {
        const int points = 1024;
        var data = new byte[12 + points * 2];
        Encoding.ASCII.GetBytes("curv", data);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(8), points);
        for (var i = 0; i < points; i++)
        {
            var v = i / (double)(points - 1);
            var linear = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(12 + i * 2), (ushort)Math.Round(linear * 65535));
        }
        return data;
    }

    /// <summary>textDescriptionType (ICC.1:2001 6.5.17): ASCII, then empty Unicode and ScriptCode parts.</summary>
    private static byte[] Description(string text)
    {
        var ascii = Encoding.ASCII.GetBytes(text + "\0");
        var data = new byte[12 + ascii.Length + 8 + 3 + 67];
        Encoding.ASCII.GetBytes("desc", data);
        BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(8), ascii.Length);
        ascii.CopyTo(data, 12);
        return data;
    }

    private static byte[] Text(string text)
    {
        var ascii = Encoding.ASCII.GetBytes(text + "\0");
        var data = new byte[8 + ascii.Length];
        Encoding.ASCII.GetBytes("text", data);
        ascii.CopyTo(data, 8);
        return data;
    }

    /// <summary>s15Fixed16Number: 1.0 is 0x00010000.</summary>
    private static int Fixed(double value) => (int)Math.Round(value * 65536);

    private static double[] Multiply(double[,] m, double[] v) =>
    [
        m[0, 0] * v[0] + m[0, 1] * v[1] + m[0, 2] * v[2],
        m[1, 0] * v[0] + m[1, 1] * v[1] + m[1, 2] * v[2],
        m[2, 0] * v[0] + m[2, 1] * v[1] + m[2, 2] * v[2],
    ];

    private static double[,] Multiply(double[,] a, double[,] b)
    {
        var m = new double[3, 3];
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c];
        return m;
    }

    private static double[,] Invert(double[,] m)
    {
        var det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        var inv = new double[3, 3];
        for (var r = 0; r < 3; r++)
            for (var c = 0; c < 3; c++)
            {
                // The cofactor of (c, r), so the result is already transposed.
                int r1 = (c + 1) % 3, r2 = (c + 2) % 3, c1 = (r + 1) % 3, c2 = (r + 2) % 3;
                inv[r, c] = (m[r1, c1] * m[r2, c2] - m[r1, c2] * m[r2, c1]) / det;
            }
        return inv;
    }
}
