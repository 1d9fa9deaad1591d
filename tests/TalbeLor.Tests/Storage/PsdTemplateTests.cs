/*
 * Reads synthetic lab PSDs with PsdAlbumTemplateReader and CoverTemplateStore and checks the
 * millimetre measures derived from pixel guides at 10 px a millimetre. Further tests cover the
 * fallback when a file has no guides, importing the same PSD twice into a store that also holds a
 * damaged JSON file, and the refusal of truncated or non-PSD files.
 */
using TalbeLor.Core.Models;
using TalbeLor.Editor.Geometry;
using TalbeLor.Storage;
using Xunit;

namespace TalbeLor.Tests.Storage;

/// <summary>A lab's spread PSD at 254 dpi (10 px a millimetre): two 200 × 250 mm pages with 3 mm
/// bleed, cut lines, a 10 mm safe area inside them and the fold guide.</summary>
public class PsdTemplateTests
{
    private static string LabSpread() => PsdFile.Write(4060, 2560, 254,
        (30, true), (130, true), (2030, true), (3930, true), (4030, true),
        (30, false), (130, false), (2430, false), (2530, false));

    [Fact]
    public void AlbumTemplate_GivesThePageBleedAndSafeMargin()
    {
        var spec = PsdAlbumTemplateReader.Read(LabSpread(), 5);

        Assert.Equal(("Lab Cover 30x20", 200.0, 250.0, 254), (spec.Name, spec.PageWidthMm, spec.PageHeightMm, spec.Dpi));
        Assert.Equal((3.0, 10.0), (spec.BleedMm, spec.SafeMarginMm));
        Assert.True(spec.FoldFound && spec.MatchesTemplatePixels);
        // A file with every guide found produces no notes.
        Assert.Empty(spec.Notes);
    }

    [Fact]
    public void AlbumTemplate_WithoutGuidesFallsBackAndSaysSo()
    {
        // The same canvas without guides still gives a 200 mm page, but bleed, safe margin and
        // fold stay unknown and three notes explain the gaps.
        var spec = PsdAlbumTemplateReader.Read(PsdFile.Write(4060, 2560, 254), 3);

        Assert.Equal((200.0, null, null, false), (spec.PageWidthMm, spec.BleedMm, spec.SafeMarginMm, spec.FoldFound));
        Assert.True(spec.MatchesTemplatePixels);
        Assert.Equal(3, spec.Notes.Count);
    }

    [Fact]
    public void CoverTemplates_AreImportedOnceAndLoadAgainFromTheStore()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"talbelor-covers-{Guid.NewGuid():N}");
        Assert.Empty(new CoverTemplateStore(folder).LoadAll());

        var imported = new CoverTemplateStore(folder).ImportFromPsd(LabSpread());
        new CoverTemplateStore(folder).ImportFromPsd(LabSpread());
        File.WriteAllText(Path.Combine(folder, "damaged.json"), "{ \"id\": ");
        // One template despite two imports and the broken JSON file: the repeat import does not
        // add a second entry, and the damaged file is skipped rather than failing the load.
        var loaded = Assert.Single(new CoverTemplateStore(folder).LoadAll());
        Directory.Delete(folder, true);

        // The id is the file name lower-cased with spaces replaced by underscores.
        Assert.Equal(("lab_cover_30x20", "Lab Cover 30x20"), (loaded.Id, loaded.Name));
        // A cover covers the whole canvas: 4060 × 2560 px at 10 px/mm is 406 × 256 mm.
        Assert.Equal((406.0, 256.0), (Math.Round(loaded.WidthMm, 6), Math.Round(loaded.HeightMm, 6)));
        Assert.Equal(imported.Guides.Count, loaded.Guides.Count);
        // The safe rectangle here runs from the left cut line at 30 px (3 mm), spans 4000 px to
        // the right cut line and 2500 px between the horizontal cut lines.
        Assert.Equal((3.0, 400.0, 250.0), (Math.Round(loaded.SafeRectMm!.XMm, 6), Math.Round(loaded.SafeRectMm.WidthMm, 6), Math.Round(loaded.SafeRectMm.HeightMm, 6)));
        // The cover's photo spans the whole wrap: a PSD carries no photo frame.
        Assert.Equal(406, Cover.FromTemplate(loaded).Items[0].WidthMm, 6);
    }

    [Fact]
    public void FilesThatAreNotWholePsds_AreRefused()
    {
        var path = LabSpread();
        var bytes = File.ReadAllBytes(path);
        // Only the first 40 bytes are kept, which cuts the file off inside its resource section.
        File.WriteAllBytes(path, bytes[..40]);
        Assert.Throws<InvalidDataException>(() => PsdAlbumTemplateReader.Read(path, 3));

        File.WriteAllText(path, "not a photoshop file at all");
        var folder = Path.Combine(Path.GetTempPath(), $"talbelor-covers-{Guid.NewGuid():N}");
        Assert.Throws<InvalidDataException>(() => new CoverTemplateStore(folder).ImportFromPsd(path));
        // A refused import leaves no store folder behind.
        Assert.False(Directory.Exists(folder));
    }
}
