/*
 * Exports a sample album through ExportService and SpreadRenderer, then reads the files back with
 * MetadataExtractor and SkiaSharp. The checks cover file names and counts, pixel sizes worked out
 * from millimetres and DPI, resolution and colour-profile tags, and sampled colours: red inside a
 * photo box and blue on a page background. TIFF files are parsed by raw tag, and the other formats
 * are decoded. Further tests cover PDF pages, spread ranges, the cover on its own, the watermark
 * and renderer warnings.
 */
using System.Buffers.Binary;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Icc;
using MetadataExtractor.Formats.Jfif;
using SkiaSharp;
using TalbeLor.Core.Texts;
using TalbeLor.Rendering;
using Xunit;

namespace TalbeLor.Tests.Rendering;

public class ExportTests
{
    /// <summary>Every spread of the album to a folder, sized from mm and DPI, tagged with
    /// its DPI and colour profile, with the photo's colour inside its box.</summary>
    [Theory]
    [InlineData(ExportFormat.Jpg, ExportColorSpace.Srgb, true)]
    [InlineData(ExportFormat.Jpg, ExportColorSpace.AdobeRgb, false)]
    [InlineData(ExportFormat.Png, ExportColorSpace.AdobeRgb, true)]
    [InlineData(ExportFormat.Tiff, ExportColorSpace.Srgb, false)]
    [InlineData(ExportFormat.Tiff, ExportColorSpace.AdobeRgb, true)]
    public void Album_exports_every_spread_as_a_print_file(ExportFormat format, ExportColorSpace space, bool bleed)
    {
        using var samples = new Samples();
        var project = samples.Album();
        var folder = Path.Combine(samples.Dir, "out");
        var options = new ExportOptions { Format = format, ColorSpace = space, IncludeBleed = bleed };
        var service = new ExportService();
        // Each format has its own entry point, and Jpg takes the default arm.
        var result = format switch
        {
            ExportFormat.Png => service.ExportToPng(project, folder, options),
            ExportFormat.Tiff => service.ExportToTiff(project, folder, options),
            _ => service.ExportToJpg(project, folder, options),
        };

        // TIFF files take the tif extension, and the others take the lower-cased format name.
        var extension = format == ExportFormat.Tiff ? "tif" : format.ToString().ToLowerInvariant();
        // Files are named from the album name and a three-digit spread number starting at 1.
        Assert.Equal(Enumerable.Range(1, 3).Select(i => Path.Combine(folder, $"Test album_spread_{i:000}.{extension}")), result.Files);
        Assert.Equal(3, result.ExportedSpreads);
        Assert.Empty(result.Warnings);

        // 200 × 80 mm at 100 DPI is 787 × 315 px; the 3 mm bleed adds 12 px a side.
        var (width, height, edge) = bleed ? (811, 339, 12) : (787, 315, 0);
        // The box centre at (40, 32.5) mm and the right page at (150, 40) mm.
        var (photoX, photoY, pageX, pageY) = (edge + 157, edge + 128, edge + 591, edge + 157);
        // The middle spread is sampled. 40 mm at 100 DPI is 40 / 25.4 × 100 ≈ 157.5, which gives
        // the 157 offset.
        var file = result.Files[1];
        var directories = ImageMetadataReader.ReadMetadata(file);
        var profile = directories.OfType<IccDirectory>().SingleOrDefault();
        if (format == ExportFormat.Tiff)
        {
            var bytes = File.ReadAllBytes(file);
            var tags = Samples.TiffTags(bytes);
            // Tags 256 and 257 hold the width and height. Tag 282 points at the X resolution,
            // whose first four bytes read 100. Tag 296 is 2, the TIFF unit code for inches.
            Assert.Equal((width, height), (tags[256].Value, tags[257].Value));
            Assert.Equal(100, BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(tags[282].Value)));
            Assert.Equal(2, tags[296].Value);
            // The embedded profile's description names the chosen colour space.
            Assert.Contains(space.DisplayName(), profile!.GetDescription(IccDirectory.TagTagDesc));
            // Tag 34675 gives the offset and byte length of the embedded ICC profile, which is
            // used to convert sampled bytes back to sRGB.
            using var colorSpace = SKColorSpace.CreateIcc(bytes.AsSpan(tags[34675].Value, tags[34675].Count).ToArray());
            // With one strip, tag 273 holds the offset inline. Otherwise it points at a table, and
            // the first entry is read.
            var pixels = tags[273].Count == 1 ? tags[273].Value : BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(tags[273].Value));
            // Pixels are read as three bytes each, row after row of width pixels, starting at that
            // offset.
            SKColor At(int x, int y) => Samples.Srgb(bytes[pixels + (y * width + x) * 3], bytes[pixels + (y * width + x) * 3 + 1],
                bytes[pixels + (y * width + x) * 3 + 2], colorSpace);
            Samples.Near(Samples.Red, At(photoX, photoY));
            Samples.Near(Samples.Blue, At(pageX, pageY));
            return;
        }

        // PNG and JPG are decoded and sampled at the same points.
        using var decoded = Samples.Decode(file);
        Assert.Equal((width, height), (decoded.Width, decoded.Height));
        Samples.Near(Samples.Red, decoded.GetPixel(photoX, photoY));
        Samples.Near(Samples.Blue, decoded.GetPixel(pageX, pageY));
        using (var codec = SKCodec.Create(file))
        {
            // An sRGB export may carry no colour space at all, and that also passes. Adobe RGB
            // must match each entry of the Adobe RGB XYZ matrix within 0.002.
            if (space == ExportColorSpace.Srgb) Assert.True(codec.Info.ColorSpace?.IsSrgb ?? true);
            else Assert.True(codec.Info.ColorSpace.ToColorSpaceXyz(out var xyz)
                && xyz.Values.Zip(SKColorSpaceXyz.AdobeRgb.Values).All(p => Math.Abs(p.First - p.Second) < 0.002));
        }
        if (format == ExportFormat.Jpg)
        {
            var jfif = directories.OfType<JfifDirectory>().Single();
            // A JFIF unit of 1 means dots per inch, here 100.
            Assert.Equal((1, 100), (jfif.GetInt32(JfifDirectory.TagUnits), jfif.GetInt32(JfifDirectory.TagResX)));
            Assert.NotNull(profile);
        }
    }

    /// <summary>PDF: the cover page first, then a page per spread at its size in points;
    /// Adobe RGB is refused with a warning and written as sRGB.</summary>
    [Fact]
    public void Album_exports_as_one_pdf_with_a_page_per_spread()
    {
        using var samples = new Samples();
        var path = Path.Combine(samples.Dir, "album.pdf");
        var result = new ExportService().ExportToPdf(samples.Album(), path,
            new ExportOptions { IncludeCover = true, ColorSpace = ExportColorSpace.AdobeRgb, SpreadIndices = [1, 3] });

        Assert.Equal((2, true), (result.ExportedSpreads, result.CoverExported));
        // The only warning is PdfCannotEmbedProfile formatted with the profile's display name.
        Assert.Equal([string.Format(EngineStrings.PdfCannotEmbedProfile, "Adobe RGB (1998)")], result.Warnings);
        // Latin-1 maps each byte to one character, so the regexes scan the raw file.
        var pdf = File.ReadAllText(path, System.Text.Encoding.Latin1);
        Assert.Equal(3, Regex.Matches(pdf, @"/Type /Page\b").Count);
        // The cover: 500 × 300 px at 150 DPI is 240 × 144 pt; a spread with bleed 206 × 86 mm.
        var boxes = Regex.Matches(pdf, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]").Select(m =>
            (Math.Round(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)),
             Math.Round(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)))).ToList();
        Assert.Contains((240d, 144d), boxes);
        // 206 mm is 206 / 25.4 × 72 ≈ 583.9 pt, and 86 mm is about 243.8 pt. This page size
        // appears once for each of the two exported spreads.
        Assert.Equal(2, boxes.Count(b => b == (584d, 244d)));
    }

    /// <summary>A range of spreads with the cover, one collage to a file, and the
    /// cover on its own at the cover's size and DPI.</summary>
    [Fact]
    public void A_range_one_collage_and_the_cover_export_on_their_own()
    {
        using var samples = new Samples();
        var project = samples.Album();
        var service = new ExportService();
        // Index 9 is past the album's three spreads and is skipped, which leaves spreads 2 and 3
        // plus the cover file.
        var range = service.ExportToJpg(project, Path.Combine(samples.Dir, "range"),
            new ExportOptions { SpreadIndices = [2, 3, 9], IncludeCover = true });
        Assert.Equal(["Test album_spread_002.jpg", "Test album_spread_003.jpg", "Test album_cover.jpg"], range.Files.Select(Path.GetFileName));
        Assert.Equal((2, true), (range.ExportedSpreads, range.CoverExported));

        var collage = Path.Combine(samples.Dir, "one", "collage.png");
        // Without bleed the single collage is 787 × 315 px, the same as a spread in the folder
        // export.
        Assert.Equal(1, service.ExportSpreadToFile(project, project.Spreads[1], collage, new ExportOptions { IncludeBleed = false }).ExportedSpreads);
        using (var one = Samples.Decode(collage)) Assert.Equal((787, 315), (one.Width, one.Height));

        var coverPath = Path.Combine(samples.Dir, "cover", "x_cover.jpg");
        service.ExportCoverToFile(project, coverPath);
        using var cover = Samples.Decode(coverPath);
        Assert.Equal((500, 300), (cover.Width, cover.Height));
        // The cover uses its own size and a JFIF resolution of 150, not the spreads' 100.
        Assert.Equal(150, ImageMetadataReader.ReadMetadata(coverPath).OfType<JfifDirectory>().Single().GetInt32(JfifDirectory.TagResX));
        // The red sample lies inside the cover's photo, and the white one is on its background.
        Samples.Near(Samples.Red, cover.GetPixel(380, 150));
        Samples.Near(SKColors.White, cover.GetPixel(100, 150));

        project.Cover = null;
        // With no cover the export throws instead of writing a file.
        Assert.Throws<InvalidOperationException>(() => service.ExportCoverToFile(project, coverPath));
    }

    /// <summary>The trial watermark is stamped only when the options ask for it, on exports
    /// and previews alike.</summary>
    [Fact]
    public void The_trial_watermark_appears_only_when_asked_for()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        byte[] Export(bool watermark)
        {
            using var stream = new MemoryStream();
            // The spread is rendered as PNG into memory, so the plain and stamped renders are
            // compared without files.
            new ExportService().ExportSpread(project, project.Spreads[0], stream, ExportImageFormat.Png,
                new ExportOptions { ApplyWatermark = watermark });
            return stream.ToArray();
        }
        // Watermarking is off by default.
        Assert.False(new ExportOptions().ApplyWatermark);
        using var plain = Samples.Decode(Export(false));
        using var stamped = Samples.Decode(Export(true));
        // More than 2% of the estimated pixels must change, so the stamp is a visible mark.
        Assert.True(Differing(plain, stamped) > plain.Width * plain.Height / 50);

        // Previews go through SpreadRenderer directly, and passing options turns the watermark on
        // there too.
        var renderer = new SpreadRenderer(null);
        using var preview = renderer.RenderPreview(project, project.Spreads[0], 400);
        using var marked = renderer.RenderPreview(project, project.Spreads[0], 400, new ExportOptions { ApplyWatermark = true });
        Assert.True(Differing(preview, marked) > 0);
    }

    /// <summary>Print renders name the photos that print soft or cannot be read.</summary>
    [Fact]
    public void Soft_and_missing_photos_are_reported()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        project.Photos.Add(new() { Id = "small", Path = samples.Photo("small.jpg", 120, 90, Samples.Red), FileName = "small.jpg", WidthPx = 120, HeightPx = 90 });
        project.Photos.Add(new() { Id = "gone", Path = Path.Combine(samples.Dir, "gone.jpg"), FileName = "gone.jpg" });
        var spread = project.Spreads[0];
        // A 60 × 45 mm frame shows the 120 × 90 px photo, and the next frame's photo file does not
        // exist.
        spread.Items.Add(new() { Id = "soft", PhotoId = "small", XMm = 110, YMm = 10, WidthMm = 60, HeightMm = 45 });
        spread.Items.Add(new() { Id = "missing", PhotoId = "gone", XMm = 110, YMm = 60, WidthMm = 20, HeightMm = 15 });

        var warnings = new List<string>();
        // Render fills the warnings list, and the bitmap is disposed unused. The list is sorted
        // ordinally before comparing, so reporting order does not matter, and 237 is 236.2 px
        // rounded up.
        using var _ = new SpreadRenderer(null).Render(project, spread, new ExportOptions(), warnings);
        // 60 mm at 100 DPI needs 236 px across the 120 px photo.
        Assert.Equal([
            $"{EngineStrings.Spread} 1: {string.Format(EngineStrings.CouldNotRead, "gone.jpg")}",
            $"{EngineStrings.Spread} 1: small.jpg {string.Format(EngineStrings.IsLowResolutionOfTheNeededPixels, 237)}"],
            warnings.Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// Compares every second pixel in both directions and multiplies the count by 4 to estimate the
    /// full total. a's size is used for both bitmaps, so they must match.
    /// </summary>
    private static int Differing(SKBitmap a, SKBitmap b)
    {
        var count = 0;
        for (var y = 0; y < a.Height; y += 2)
            for (var x = 0; x < a.Width; x += 2)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) count++;
        return count * 4;
    }
}
