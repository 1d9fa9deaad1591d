/*
 * Exercises the local art library. ArtPackageFile writes and reads .layonart packages that hold
 * either one page design or a whole album design. ArtStore installs packages into its folder,
 * tracks each by slug and version, and removes them. ArtPrefs and UpdatePrefs persist their flags
 * to JSON files. Design builds the shared page design and writes its background picture into the
 * test folder, so each package has a file to carry.
 */
using System.IO.Compression;
using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;
using TalbeLor.Services.Art;
using TalbeLor.Services.Updates;
using Xunit;

namespace TalbeLor.Tests.Services;

public class ArtLibraryTests
{
    /// <summary>A page design with one frame and a background picture on disk.</summary>
    internal static LayoutDefinition Design(TempFolder dir, string id = "sunset")
    {
        // ImagePath and Whole.PhotoPath both point at this one file; the install test expects both
        // to be moved to the same copy in the store.
        File.WriteAllBytes(dir.File("paper.png"), [137, 80, 78, 71, 1, 2, 3]);
        return new LayoutDefinition
        {
            Id = id, Name = "Sunset", Kind = LayoutKind.User,
            Slots = [new LayoutSlot { X = 100, Y = 100, W = 400, H = 800 }],
            Background = new SpreadBackground { ImagePath = dir.File("paper.png"), Whole = new PageFill { Kind = "image", PhotoPath = dir.File("paper.png") } },
        };
    }

    [Fact]
    public void Art_store_installs_a_package_and_removes_it()
    {
        using var dir = new TempFolder();
        ArtPackageFile.Write(dir.File("sunset.layonart"), Design(dir));
        var store = new ArtStore(dir.File("art"));

        // Installing under slug "sunset" at version 1 returns the design tagged as Art, with the
        // store's own layout id for that slug.
        var installed = store.Install(dir.File("sunset.layonart"), "sunset", 1);
        Assert.Equal((ArtStore.LayoutIdFor("sunset"), LayoutKind.Art, "sunset"), (installed.Id, installed.Kind, installed.ArtSlug));
        // The picture travels in the package and lands in the store's textures.
        Assert.StartsWith(store.TexturesFolder, installed.Background!.ImagePath);
        Assert.Equal(installed.Background.ImagePath, installed.Background.Whole.PhotoPath);
        Assert.True(File.Exists(installed.Background.ImagePath));

        // Reinstalling the same slug at version 2 replaces the entry instead of adding a second
        // one. Slug lookups ignore case.
        store.Install(dir.File("sunset.layonart"), "sunset", 2);
        Assert.Single(store.Load());
        Assert.True(store.IsInstalled("SUNSET"));
        Assert.Equal(2, store.InstalledVersion("sunset"));

        // Remove reports whether anything was removed, so the second call returns false.
        Assert.True(store.Remove("sunset"));
        Assert.False(store.Remove("sunset"));
        Assert.Null(store.InstalledVersion("sunset"));

        // A designs.json that can't be read is left as it is, not replaced by the new design alone.
        File.WriteAllText(Path.Combine(store.Folder, "designs.json"), "[{");
        Assert.ThrowsAny<Exception>(() => store.Install(dir.File("sunset.layonart"), "sunset", 3));
        Assert.Equal("[{", File.ReadAllText(Path.Combine(store.Folder, "designs.json")));
    }

    [Fact]
    public void Package_files_hold_one_kind_of_design()
    {
        using var dir = new TempFolder();
        // An album design of two spreads built from the same page design, with ids p1 and p2.
        var album = new AlbumDesign { Name = "Wedding", AuthoredAspect = 2, Spreads = [Design(dir, "p1"), Design(dir, "p2")] };
        ArtPackageFile.WriteAlbum(dir.File("album.layonart"), album);
        ArtPackageFile.Write(dir.File("page.layonart"), Design(dir));

        // Reading takes a textures folder and a slug. The slug is stamped on the result as
        // ArtSlug, and each spread's picture lands as a file of its own.
        var read = ArtPackageFile.ReadAlbum(dir.File("album.layonart"), dir.File("textures"), "wedding");
        Assert.Equal(("Wedding", 2, "wedding"), (read.Name, read.Spreads.Count, read.ArtSlug));
        Assert.True(File.Exists(read.Spreads[1].Background!.ImagePath));
        // The design handed in keeps its own paths.
        Assert.Equal(dir.File("paper.png"), album.Spreads[0].Background!.ImagePath);

        // Each reader checks the package kind and throws InvalidDataException with the
        // EngineStrings message for the kind it found.
        var wrongKind = Assert.Throws<InvalidDataException>(() => ArtPackageFile.Read(dir.File("album.layonart"), dir.File("t"), "x"));
        Assert.Equal(EngineStrings.ThisPackageIsAWholeAlbumDesignNotAPageDesign, wrongKind.Message);
        wrongKind = Assert.Throws<InvalidDataException>(() => ArtPackageFile.ReadAlbum(dir.File("page.layonart"), dir.File("t"), "x"));
        Assert.Equal(EngineStrings.ThisPackageIsAPageDesignNotAWholeAlbumDesign, wrongKind.Message);

        // A zip with no design.json is refused as not being a package.
        using (var zip = ZipFile.Open(dir.File("other.zip"), ZipArchiveMode.Create)) zip.CreateEntry("readme.txt");
        Assert.Equal(EngineStrings.NotAnARTPackageDesignJsonIsMissing,
            Assert.Throws<InvalidDataException>(() => ArtPackageFile.Read(dir.File("other.zip"), dir.File("t"), "x")).Message);
        // The writers refuse a page design with an empty id and a default AlbumDesign.
        Assert.Throws<InvalidDataException>(() => ArtPackageFile.Write(dir.File("no-id.layonart"), Design(dir, "")));
        Assert.Throws<InvalidDataException>(() => ArtPackageFile.WriteAlbum(dir.File("empty.layonart"), new AlbumDesign()));
    }

    [Fact]
    public void Art_and_update_prefs_persist()
    {
        using var dir = new TempFolder();
        var published = DateTimeOffset.Parse("2026-03-01T10:00:00Z");
        // ArtPrefs starts unmuted when its file is absent. MarkAnnounced and Mute are written to
        // disk, so a new instance on the same path sees both.
        var art = new ArtPrefs(dir.File("art-prefs.json"));
        Assert.False(art.Muted);
        art.MarkAnnounced(published);
        art.Mute();
        var again = new ArtPrefs(dir.File("art-prefs.json"));
        Assert.Equal((published, true), (again.LastAnnounced, again.Muted));

        // A fresh UpdatePrefs is made for each step, so the skipped version is only seen if it was
        // written and read back.
        Assert.Null(new UpdatePrefs(dir.File("update-prefs.json")).SkippedVersion);
        new UpdatePrefs(dir.File("update-prefs.json")).Skip("2.5.0");
        Assert.Equal("2.5.0", new UpdatePrefs(dir.File("update-prefs.json")).SkippedVersion);
    }
}
