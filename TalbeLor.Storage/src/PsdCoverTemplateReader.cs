using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;
using System.Buffers.Binary;

namespace TalbeLor.Storage;
/// <summary>
/// Reads the guide lines and dimensions of a cover PSD - using only managed code, without loading Photoshop.
///
/// Why Adobe Photoshop is not driven instead: running Photoshop takes tens of seconds for every template.
/// The list of PSD files can be read directly from the binary format, so this reader scans only the guide resources (ID 1032).
/// The project re-reads the cover template whenever it loads and is opened, so the speed difference is felt immediately.
/// </summary>
public static class PsdCoverTemplateReader
{
    /// <summary>Image Resource Block ID: display resolution (horizontal resolution is the first UInt32, 16.16 fixed-point dots per inch).</summary>
    private const int ResolutionInfoId = 1005;

    /// <summary>Image Resource Block ID: grid and guides.</summary>
    private const int GridAndGuidesId = 1032;

    /// <summary>Reads a PSD file and interprets its guide lines as a cover template. The file name becomes the template name.</summary>
    public static CoverTemplate Read(string psdPath)
    {
        // The whole file is loaded into memory here, unlike the album reader, which reads only the
        // header and resources.
        CoverTemplate template = Parse(File.ReadAllBytes(psdPath));
        template.SourcePsdPath = psdPath;
        // The Id comes from the file name only, so files with the same name in different folders
        // get the same Id.
        template.Id = Slug(Path.GetFileNameWithoutExtension(psdPath));
        template.Name = Path.GetFileNameWithoutExtension(psdPath);
        return template;
    }

    public static CoverTemplate Parse(ReadOnlySpan<byte> data)
    {
        const int HeaderLength = 26;    // signature 4 + version 2 + reserved 6 + channels 2 + height 4 + width 4 + depth 2 + color mode 2

        // Requiring four bytes past the header guarantees that the length of the color mode data
        // can be read.
        if (data.Length < HeaderLength + 4 || data[0] != '8' || data[1] != 'B' || data[2] != 'P' || data[3] != 'S')
            throw new InvalidDataException(EngineStrings.NotAPhotoshopPSDFile);

        // PSD stores height before width, both in big-endian byte order.
        int height = (int)BinaryPrimitives.ReadUInt32BigEndian(data[14..18]);
        int width = (int)BinaryPrimitives.ReadUInt32BigEndian(data[18..22]);

        // Skip the color mode data and layer information - only the guides (image resources) are needed.
        int pos = HeaderLength;
        pos += 4 + (int)BinaryPrimitives.ReadUInt32BigEndian(data[pos..(pos + 4)]);          // color mode data
        int resourceLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data[pos..(pos + 4)]);
        pos += 4;
        // This is clamped to the data that is actually present, so a truncated resource section is
        // read only as far as it goes.
        int resourcesEnd = Math.Min(pos + resourceLength, data.Length);

        // 300 dpi is assumed until a resolution resource is found. It is also used again below
        // when a resource reports zero.
        double dpi = 300;
        // ToMm reads dpi when it is called, so every guide converted after the loop uses the final
        // resolution, whatever order the blocks came in.
        double ToMm(double px) => px / dpi * 25.4;

        List<CoverGuide> guides = [];
        List<(double Position, bool Vertical)> raw = [];

        // The 12 bytes are the smallest possible block header: the signature, the ID, an empty
        // name with its padding, and the length.
        while (pos + 12 <= resourcesEnd)
        {
            // A block without the 8BIM signature ends the scan instead of failing, and the guides
            // found so far are kept.
            if (data[pos] != '8' || data[pos + 1] != 'B' || data[pos + 2] != 'I' || data[pos + 3] != 'M') break;
            pos += 4;

            ushort resourceId = BinaryPrimitives.ReadUInt16BigEndian(data[pos..(pos + 2)]);
            pos += 2;

            // The name (Pascal string) is padded to an even length with one extra byte when its length was even.
            int nameLength = data[pos];
            pos += 1 + nameLength;
            // The length byte plus the name together take up an even number of bytes.
            if ((nameLength + 1) % 2 != 0) pos++;

            int dataLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data[pos..(pos + 4)]);
            pos += 4;
            if (pos + dataLength > data.Length) break;

            ReadOnlySpan<byte> block = data.Slice(pos, dataLength);
            pos += dataLength;
            // The data of each block is padded to an even length.
            if (dataLength % 2 != 0) pos++;

            if (resourceId == ResolutionInfoId && block.Length >= 16)
            {
                // This is 16.16 fixed point, so 300 dpi is stored as 300×65536 and the fraction is
                // kept.
                dpi = BinaryPrimitives.ReadUInt32BigEndian(block[..4]) / 65536.0;
            }
            else if (resourceId == GridAndGuidesId && block.Length >= 16)
            {
                // Structure: version(4) + grid 'fX_Y' (16 fixed-point) + count(4) + entries 'position(4) + direction(1)'.
                int count = (int)BinaryPrimitives.ReadUInt32BigEndian(block[12..16]);
                int offset = 16;
                // The offset check stops at the end of the block even when the stated count is
                // larger.
                for (int g = 0; g < count && offset + 5 <= block.Length; g++)
                {
                    // Guide positions are stored in 1/32 pixel units, so 3200 means pixel 100.
                    double positionPx = BinaryPrimitives.ReadUInt32BigEndian(block[offset..(offset + 4)]) / 32.0;
                    bool vertical = block[offset + 4] == 0;     // direction 0 = vertical, 1 = horizontal
                    offset += 5;

                    raw.Add((positionPx, vertical));
                }
            }
        }

        if (dpi <= 0) dpi = 300;

        foreach ((double position, bool vertical) in raw)
        {
            guides.Add(new CoverGuide { Vertical = vertical, PositionMm = ToMm(position) });
        }

        CoverRect? safeRect = DeriveSafeRect(guides);

        return new CoverTemplate
        {
            WidthPx = width,
            HeightPx = height,
            Dpi = dpi,
            Guides = guides,
            SafeRectMm = safeRect,
            PhotoRectMm = null,     // the album guide lines have no "bleed" rectangle
        };
    }

    /// <summary>Rectangle spanned by the outermost guides of each axis (no safe area if an axis has fewer than two guides).</summary>
    private static CoverRect? DeriveSafeRect(List<CoverGuide> guides)
    {
        List<double> vertical = [.. guides.Where(g => g.Vertical).Select(g => g.PositionMm).OrderBy(v => v)];
        List<double> horizontal = [.. guides.Where(g => !g.Vertical).Select(g => g.PositionMm).OrderBy(v => v)];
        if (vertical.Count < 2 || horizontal.Count < 2) return null;

        return new CoverRect
        {
            XMm = vertical[0],
            YMm = horizontal[0],
            WidthMm = vertical[^1] - vertical[0],
            HeightMm = horizontal[^1] - horizontal[0],
        };
    }

    /// <summary>
    /// For example, "  My Cover (v2) " becomes "my_cover_v2". A name with no letters or digits
    /// becomes "cover".
    /// </summary>
    private static string Slug(string name)
    {
        string cleaned = new(name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        cleaned = cleaned.Trim('_');

        // Consecutive underscores collapse into one.
        while (cleaned.Contains("__")) cleaned = cleaned.Replace("__", "_");
        return string.IsNullOrEmpty(cleaned) ? "cover" : cleaned;
    }
}
