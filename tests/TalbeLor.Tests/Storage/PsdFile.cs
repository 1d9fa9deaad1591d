/*
 * Builds a minimal Photoshop file in memory and writes it to a new temporary folder. Following the
 * big-endian PSD layout, it writes the header, an empty colour-mode section, an image-resource
 * section holding a resolution block (1005) and a grid-and-guides block (1032), then an empty
 * layer section and no pixel data. This is enough for the template readers to find the size, dpi
 * and guides.
 */
using System.Buffers.Binary;

namespace TalbeLor.Tests.Storage;

/// <summary>Writes the part of a Photoshop file the template readers look at: the header, the
/// resolution and the guides. Guides are in pixels; true marks a vertical one.</summary>
internal static class PsdFile
{
    /// <summary>
    /// The file name is fixed, so readers that take the template name from the file always see "Lab
    /// Cover 30x20".
    /// </summary>
    public static string Write(int widthPx, int heightPx, double dpi, params (double Px, bool Vertical)[] guides)
    {
        var resolution = new byte[16];
        // Resolution is stored as 16.16 fixed point, so 254 dpi becomes 254 × 65536; the other
        // fields of the block stay zero.
        BinaryPrimitives.WriteUInt32BigEndian(resolution, (uint)(dpi * 65536));
        // Layout: a 16-byte header (version at offset 0, guide count at offset 12), then 5 bytes
        // per guide.
        var grid = new byte[16 + 5 * guides.Length];
        BinaryPrimitives.WriteUInt32BigEndian(grid, 1);
        BinaryPrimitives.WriteUInt32BigEndian(grid.AsSpan(12), (uint)guides.Length);
        for (int i = 0; i < guides.Length; i++)
        {
            // Guide positions are in 1/32 pixel, so 130 px is written as 4160; the next byte is 0
            // for vertical and 1 for horizontal.
            BinaryPrimitives.WriteUInt32BigEndian(grid.AsSpan(16 + 5 * i), (uint)Math.Round(guides[i].Px * 32));
            grid[20 + 5 * i] = (byte)(guides[i].Vertical ? 0 : 1);
        }

        var resources = new MemoryStream();
        foreach (var (id, data) in new[] { (1005, resolution), (1032, grid) })
        {
            resources.Write("8BIM"u8);
            // Resource id as two big-endian bytes, then an empty name padded to an even length.
            resources.Write([(byte)(id >> 8), (byte)id, 0, 0]);
            resources.Write(BigEndian(data.Length));
            resources.Write(data);
            // Block data is padded to an even length; the grid block is odd whenever the guide
            // count is odd, for example 9 guides give 61 bytes.
            if (data.Length % 2 != 0) resources.WriteByte(0);
        }

        var psd = new MemoryStream();
        psd.Write("8BPS"u8);
        // Version 1, six reserved bytes, then 3 channels.
        psd.Write([0, 1, 0, 0, 0, 0, 0, 0, 0, 3]);
        // PSD stores height before width.
        psd.Write(BigEndian(heightPx));
        psd.Write(BigEndian(widthPx));
        // 8 bits per channel, colour mode 3 (RGB).
        psd.Write([0, 8, 0, 3]);
        psd.Write(BigEndian(0));
        psd.Write(BigEndian((int)resources.Length));
        resources.WriteTo(psd);
        // A zero-length layer and mask section ends the file; no image data is written.
        psd.Write(BigEndian(0));
        var path = Path.Combine(Directory.CreateTempSubdirectory("talbelor-psd").FullName, "Lab Cover 30x20.psd");
        File.WriteAllBytes(path, psd.ToArray());
        return path;
    }

    private static byte[] BigEndian(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }
}
