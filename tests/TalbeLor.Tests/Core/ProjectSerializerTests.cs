/*
 * Round-trips an album through ProjectSerializer and AtomicFile and checks that the reloaded
 * project serializes to the same text. Also checks that retired JSON fields from older albums are
 * read into their new fields and never written back. Checks that a literal null or truncated JSON
 * is refused with an exception.
 */
using System.Text.Json;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Storage;
using TalbeLor.Tests.Editor;
using Xunit;

namespace TalbeLor.Tests.Core;

public class ProjectSerializerTests
{
    private readonly ProjectSerializer _serializer = new();

    [Fact]
    public void SavedAlbum_OpensAgainUnchanged()
    {
        // A test album whose second spread and first spread are read back below.
        var project = TestAlbum.Editor(5, 2).Project;
        project.Spreads[0].Texts.Add(new TextItem { Id = "text_001", Text = "Summer", XMm = 40, YMm = 30 });
        project.Cover = Cover.FromTemplate(new CoverTemplate { Id = "c", Name = "Cover", WidthPx = 4000, HeightPx = 2000 });
        // The N format gives 32 hex digits without dashes, so each run writes to a file name of
        // its own.
        var file = Path.Combine(Path.GetTempPath(), $"talbelor-{Guid.NewGuid():N}.acalbum");

        // Written through AtomicFile as the program saves, then read back with a plain read.
        AtomicFile.WriteAllText(file, _serializer.Serialize(project));
        var opened = _serializer.Deserialize(File.ReadAllText(file));
        File.Delete(file);

        // Comparing the serialized text covers every saved field at once; the asserts after it pin
        // a few values by hand.
        Assert.Equal(_serializer.Serialize(project), _serializer.Serialize(opened));
        Assert.Equal(project.Spreads[1].Items.Select(b => (b.PhotoId, b.XMm)), opened.Spreads[1].Items.Select(b => (b.PhotoId, b.XMm)));
        Assert.Equal("Summer", opened.Spreads[0].Texts[0].Text);
        // The cover made from a template is expected to hold a photo box with id cover_photo.
        Assert.Equal("cover_photo", opened.Cover!.Items[0].Id);
    }

    [Fact]
    public void OlderAlbums_LoadTheirRetiredFieldsIntoTheNewOnes()
    {
        // An album in the older shape: one corner radius for all corners and a grayscale flag.
        var opened = _serializer.Deserialize("""
            { "spreads": [ { "items": [ { "id": "box_001", "cornerRadiusPt": 6, "grayscale": true } ] } ] }
            """);

        var box = opened.Spreads[0].Items[0];
        // The single radius is copied to all four corners: 6 gives (6, 6, 6, 6), and grayscale
        // true gives an amount of 1.
        Assert.Equal((6, 6, 6, 6), (box.CornerRadiusTLPt, box.CornerRadiusTRPt, box.CornerRadiusBRPt, box.CornerRadiusBLPt));
        Assert.Equal(1, box.GrayscaleAmount);
        // The retired names are never written back.
        var saved = _serializer.Serialize(opened);
        Assert.DoesNotContain("cornerRadiusPt", saved);
        Assert.DoesNotContain("\"grayscale\"", saved);
    }

    [Fact]
    public void EmptyOrDamagedFiles_AreRefused()
    {
        // The literal null would deserialize to no project, and the serializer is expected to
        // throw rather than return one.
        Assert.Throws<InvalidOperationException>(() => _serializer.Deserialize("null"));
        // ThrowsAny, because a type derived from JsonException counts as a pass too.
        Assert.ThrowsAny<JsonException>(() => _serializer.Deserialize("{ \"spreads\": [ "));
    }
}
