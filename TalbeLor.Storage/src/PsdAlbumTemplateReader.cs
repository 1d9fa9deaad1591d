using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;
namespace TalbeLor.Storage;

/// <summary>
/// Goes from a read <see cref="CoverTemplate"/> to <see cref="AlbumTemplateSpec"/>.
/// </summary>
/// <remarks>
/// The user's PSD files store the page as <b>a whole spread</b> - the two pages and the fold margin left in the middle - with no
/// page behind them. This converter finds the single-page size from those layers and brings the spread back out.
///
/// Nothing here depends on a particular size like 240×280 mm. The spread's size in mm is taken from the file's own dimensions, so the
/// square album (240×280) and the portrait album (232×276) both work fine.
/// </remarks>
public static class PsdAlbumTemplateReader
{
    /// <summary>Maximum distance between a pair of guides that counts as one line (mm).</summary>
    private const double PairToleranceMm = 1.0;

    /// <summary>Largest cut-line distance accepted as bleed; anything bigger is treated as drawn geometry.</summary>
    private const double MaxBleedMm = 10.0;

    /// <summary>Reads the PSD and interprets it as an album template.</summary>
    /// <param name="psdPath">Path to the PSD file.</param>
    /// <param name="fallbackBleedMm">
    /// The bleed to assume when the file does not carry cut lines on a side. Passing a value does not overwrite a known bleed value.
    /// </param>
    public static AlbumTemplateSpec Read(string psdPath, double fallbackBleedMm)
    {
        // Reads only up to the image resources. The layer part dominates the cost of reading the whole file, and the cut lines do not exist there.
        return Interpret(PsdCoverTemplateReader.Parse(ReadHeaderAndResources(psdPath)), Path.GetFileNameWithoutExtension(psdPath), fallbackBleedMm);
    }

    /// <summary>
    /// Brings a spread back down to a single page. Public and free of any I/O so it can be tested with bytes assembled in memory.
    /// </summary>
    public static AlbumTemplateSpec Interpret(CoverTemplate psd, string name, double fallbackBleedMm)
    {
        // Both sizes come from the parsed template in millimetres and still include the bleed on
        // every side.
        double totalW = psd.WidthMm;
        double totalH = psd.HeightMm;

        List<string> notes = [];

        // ---- Find the middle fold line ----------------------------------------
        // The fold line is a vertical guide within 1.5 mm of the spread's middle. The survey found it at 237.99 against a midpoint of 238.
        List<double> verts = [.. psd.Guides.Where(g => g.Vertical).Select(g => g.PositionMm)];
        // FirstOrDefault keeps only the first guide near the middle. Any other guide there stays
        // in verts and is paired like an ordinary line.
        double foldMm = verts.FirstOrDefault(x => Math.Abs(x - totalW / 2.0) < 1.5, double.NaN);
        bool foldFound = !double.IsNaN(foldMm);
        // The fold is removed so that it cannot pair with itself as an inset close to half the
        // width.
        if (foldFound) verts.Remove(foldMm);

        List<double> horz = [.. psd.Guides.Where(g => !g.Vertical).Select(g => g.PositionMm)];

        // ---- Pair cut lines and safe area into insets measured from the nearer edge of each axis ----
        List<double> leftInsets = PairedInsets(verts, totalW);
        List<double> topInsets = PairedInsets(horz, totalH);

        // Only the smallest paired inset can be the cut line. If it is above MaxBleedMm, this axis
        // is treated as having no cut lines at all.
        double? bXmm = leftInsets.Count > 0 && leftInsets[0] <= MaxBleedMm ? RoundHalf(leftInsets[0]) : null;
        double? bYmm = topInsets.Count > 0 && topInsets[0] <= MaxBleedMm ? RoundHalf(topInsets[0]) : null;
        double? bleed;

        // Both axes report a bleed, for example 3.0 and 3.5. 3.5 is used, and a note is added
        // because the gap is larger than 0.25.
        if (bXmm is { } bx && bYmm is { } by)
        {
            // The template holds one bleed value per album. A large difference may just mean a guide was drawn slightly off,
            // so only the note is recorded and the larger value (size still intact) is used.
            bleed = Math.Max(bx, by);
            if (Math.Abs(bx - by) > 0.25) notes.Add(string.Format(EngineStrings.PsdBleedDiffers, bx, by, bleed));
        }
        else
        {
            // When only one axis has cut lines, that axis's bleed is used for the whole album.
            bleed = bXmm ?? bYmm;
            if (bleed is null) notes.Add(string.Format(EngineStrings.PsdNoCutLines, fallbackBleedMm));
            else notes.Add(string.Format(EngineStrings.CutLineGuidesWereFoundOnOneAxisOnlyMmIsUsed, bleed));
        }

        // ---- Spread dimensions in 'trim size' (product size) ----
        // The PSD size is the physical size including cut margins (trim + bleed). The product spec is the trim size, so subtract
        // the cut margins (bleed × 2).
        double trimTotalW = totalW - 2 * (bXmm ?? bleed ?? fallbackBleedMm);
        // Each axis subtracts its own measured bleed first, so the trim size matches that axis
        // even when the bleed values differ. For example, 486 mm less 2×3 gives 480 mm, or 240 mm
        // per page.
        double trimTotalH = totalH - 2 * (bYmm ?? bleed ?? fallbackBleedMm);

        // ---- Safe area ----
        // One safe margin per axis; when both axes have one, the larger is used.
        double? safeXmm = Band(leftInsets, bXmm, bleed ?? fallbackBleedMm);
        // An axis without cut lines takes its margin from its first line minus the bleed in use.
        // Otherwise the margin is the gap from the cut line to the next line.
        double? safeYmm = Band(topInsets, bYmm, bleed ?? fallbackBleedMm);
        double? safeMm = safeXmm is { } sx && safeYmm is { } sy ? Math.Max(sx, sy) : safeXmm ?? safeYmm;
        // A zero or negative margin, such as a first line inside the bleed, counts as having no
        // safe area.
        if (safeMm is <= 0) safeMm = null;
        if (safeMm is null)
            notes.Add(EngineStrings.NoSafeAreaGuidesWereFoundTheSafeMarginWas);
        if (!foldFound) notes.Add(EngineStrings.NoFoldGuideWasFoundInTheMiddleTheFileWasRead);

        // The DPI is rounded to an integer here. All the pixel checks below use this rounded value
        // and not the fractional one stored in the file.
        int dpi = (int)Math.Round(psd.Dpi);
        double usedBleed = bleed ?? fallbackBleedMm;

        // ---- Page size, tidied to the fewest decimals that still reproduce the PSD's pixel counts ----
        double pageW = Tidy(trimTotalW / 2.0, md => SpreadPixels(md * 2, usedBleed, dpi) == psd.WidthPx);
        double pageH = Tidy(trimTotalH, md => SpreadPixels(md, usedBleed, dpi) == psd.HeightPx);

        AlbumTemplateSpec interpreted = new AlbumTemplateSpec
        {
            Name = name,
            WidthPx = psd.WidthPx,
            HeightPx = psd.HeightPx,
            Dpi = dpi,
            PageWidthMm = pageW,
            PageHeightMm = pageH,
            BleedMm = bleed,
            SafeMarginMm = safeMm,
            FoldFound = foldFound,
        };
        // This is false when even the unrounded page size fails to reproduce the file's pixel
        // counts, for example when the bleed was estimated from the fallback.
        interpreted.MatchesTemplatePixels =
            SpreadPixels(pageW * 2, usedBleed, dpi) == psd.WidthPx
            && SpreadPixels(pageH, usedBleed, dpi) == psd.HeightPx;
        interpreted.Notes.AddRange(notes);
        return interpreted;
    }

    /// <summary>
    /// Pairs the guides of the two halves of an axis by their distance from their own edge (within <see cref="PairToleranceMm"/>)
    /// and returns the averaged inset of each pair, in increasing order.
    /// </summary>
    private static List<double> PairedInsets(List<double> positions, double span)
    {
        // A guide exactly on the midpoint belongs to neither half and is ignored.
        List<double> left = [.. positions.Where(p => p < span / 2.0).OrderBy(p => p)];
        // Guides on the right half are mirrored to their distance from the far edge so they can be
        // compared with the left insets.
        List<double> right = [.. positions.Where(p => p > span / 2.0).Select(p => span - p).OrderBy(p => p)];
        List<double> insets = new List<double>();

        foreach (double i in left)
        {
            // The nearest match wins. Each right guide is removed after it is used, so it pairs at
            // most once.
            List<double> hit = [.. right.Where(f => Math.Abs(f - i) < PairToleranceMm).OrderBy(f => Math.Abs(f - i))];
            // A guide with no mirrored partner is dropped, so lines drawn on one side only never
            // become a bleed or a safe margin.
            if (hit.Count == 0) continue;

            right.Remove(hit[0]);
            // The two insets are averaged, so 2.9 and 3.1 give 3.0.
            insets.Add((i + hit[0]) / 2.0);
        }

        return insets;
    }

    /// <summary>The safe margin of one axis: with cut lines it is the distance from the cut line to the next line, without cut lines it is the first line less the bleed in use.</summary>
    private static double? Band(List<double> levels, double? axisBleed, double outerBleedMm) => axisBleed is not null
        ? (levels.Count > 1 ? RoundHalf(levels[1] - levels[0]) : null)
        : (levels.Count > 0 ? RoundHalf(levels[0] - outerBleedMm) : null);

    /// <summary>Rounds to the nearest half (measurements are near 239.99 mm; this is only a display-size touch, pixel counts never change).</summary>
    private static double RoundHalf(double mm) => Math.Round(mm * 2, MidpointRounding.AwayFromZero) / 2.0;

    /// <summary>
    /// Rounds to one, then two decimals and returns the first candidate that still reproduces the template; otherwise the value unchanged.
    /// </summary>
    private static double Tidy(double mm, Func<double, bool> reproducesTemplate)
    {
        // One decimal is tried before two, so a value like 240.004 becomes 240.0 when that still
        // gives the same pixel count.
        foreach (int decimals in new[] { 1, 2 })
        {
            double candidate = Math.Round(mm, decimals, MidpointRounding.AwayFromZero);
            if (reproducesTemplate(candidate)) return candidate;
        }
        return mm;
    }

    /// <summary>Pixel count of the total width reconstructed from the trim size and margins.</summary>
    private static int SpreadPixels(double trimMm, double bleedMm, int dpi) => Px(trimMm, dpi) + 2 * Px(bleedMm, dpi);
    /// <summary>
    /// At 300 dpi, 240 mm is 240/25.4×300 = 2834.6, which rounds to 2835 px.
    /// </summary>
    private static int Px(double mm, int dpi) => (int)Math.Round(mm / 25.4 * dpi, MidpointRounding.AwayFromZero);

    /// <summary>Reads the PSD header, the color mode data and the image resources that hold the guides; the layer and mask section is not read.</summary>
    private static byte[] ReadHeaderAndResources(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // This assumes the fixed PSD header size. Only the color mode and resource lengths that
        // follow it are read.
        const int Header = 26;          // signature 4 + version 2 + reserved 6 + color channels 2 + height 4 + width 4 + depth 2 + color mode 2

        List<byte> buffer = [];
        try
        {
            Take(Header);
            // Each section is copied together with its 4-byte length prefix, so Parse sees the
            // same layout as a whole file.
            Take(Length());         // color mode data
            Take(Length());         // image resources (Image Resource Block) - where the guides and RESOLUTIONINFO live
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException(EngineStrings.ThePSDFileIsIncomplete);
        }
        return [.. buffer];

        byte[] Take(int count)
        {
            byte[] chunk = new byte[count];
            stream.ReadExactly(chunk);
            buffer.AddRange(chunk);
            return chunk;
        }

        int Length()
        {
            byte[] bytes = Take(4);
            uint length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes);
            // A length that is larger than the bytes left in the file, or larger than the space a
            // single array can hold, is reported as a truncated file.
            if (length > Math.Min(stream.Length - stream.Position, Array.MaxLength - buffer.Count))
                throw new EndOfStreamException();
            return (int)length;
        }
    }
}
