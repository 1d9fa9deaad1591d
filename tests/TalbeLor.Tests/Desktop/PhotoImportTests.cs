/*
 * Tests PhotoImporter on a fresh folder with a session that has no saved file. ImportAsync walks
 * subfolders, adds new photos, counts a known photo as skipped and a broken image as unreadable,
 * and reports progress. ReloadAsync rereads only changed files unless asked for all, and counts
 * missing ones.
 */
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using Xunit;

namespace TalbeLor.Tests.Desktop;

public class PhotoImportTests
{
    [Fact]
    public async Task Importing_AddsNewPhotos_SkipsKnownOnes_AndCountsUnreadableFiles()
    {
        var folder = DesktopData.Folder();
        DesktopData.Photo(Path.Combine(folder, "b.jpg"), 60, 40);
        DesktopData.Photo(Path.Combine(folder, "day 2", "a.png"), 30, 50);
        // broken.jpg is counted as unreadable; notes.txt does not count at all, since progress
        // totals three files.
        File.WriteAllText(Path.Combine(folder, "broken.jpg"), "not a photo");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo either");
        var session = new AlbumSession { Project = new AlbumProject(), FilePath = Path.Combine(folder, "x.acalbum") };
        var reported = new List<(int, int)>();

        var first = await PhotoImporter.ImportAsync(session, [folder], new SyncProgress(reported.Add));
        // A single file path works as well as a folder; b.jpg is already known, so it is only
        // skipped.
        var again = await PhotoImporter.ImportAsync(session, [Path.Combine(folder, "b.jpg")]);

        Assert.Equal(new PhotoImporter.Result(2, 0, 1), first);
        Assert.Equal(new PhotoImporter.Result(0, 1, 0), again);
        // Progress is reported once per file, as done and total.
        Assert.Equal([(1, 3), (2, 3), (3, 3)], reported);
        var portrait = session.Project.Photos.Single(p => p.FileName == "a.png");
        // The photo in the "day 2" subfolder was found; 30×50 is taller than wide, so it is
        // portrait.
        Assert.Equal((30, 50, "portrait"), (portrait.WidthPx, portrait.HeightPx, portrait.Orientation));
        Assert.Equal(new FileInfo(portrait.Path).Length, portrait.FileSizeBytes);
        // Each added photo gets its own Id.
        Assert.Equal(2, session.Project.Photos.Select(p => p.Id).Distinct().Count());
    }

    [Fact]
    public async Task Reloading_ReadsOnlyTheChangedFiles_UnlessEveryPhotoIsAsked()
    {
        var folder = DesktopData.Folder();
        var session = new AlbumSession { Project = new AlbumProject(), FilePath = Path.Combine(folder, "x.acalbum") };
        // DesktopData.Photo returns the path it wrote, so three new photos are imported in one
        // call.
        await PhotoImporter.ImportAsync(session, [DesktopData.Photo(Path.Combine(folder, "a.jpg"), 60, 40),
            DesktopData.Photo(Path.Combine(folder, "b.jpg"), 60, 40), DesktopData.Photo(Path.Combine(folder, "c.jpg"), 60, 40)]);
        var retouched = session.Project.Photos.Single(p => p.FileName == "a.jpg");
        // The rating lives only in the project; the file is then rewritten at 40×80.
        retouched.Rating = 4;
        DesktopData.Photo(retouched.Path, 40, 80);
        File.Delete(Path.Combine(folder, "c.jpg"));

        // False rereads only files that changed: a.jpg is returned as changed, and the deleted
        // c.jpg is counted as missing.
        var (changed, missing) = await PhotoImporter.ReloadAsync(session, false);

        Assert.Equal([retouched], changed);
        Assert.Equal(1, missing);
        // The new size and orientation are taken from the file, while the rating set in the
        // project survives the reload.
        Assert.Equal((40, 80, "portrait", 4), (retouched.WidthPx, retouched.HeightPx, retouched.Orientation, retouched.Rating));
        Assert.Empty((await PhotoImporter.ReloadAsync(session, false)).Item1);
        // True rereads every photo still on disk, a.jpg and b.jpg, even though neither changed.
        Assert.Equal(2, (await PhotoImporter.ReloadAsync(session, true)).Item1.Count);
    }

    /// <summary>Reports at once, where Progress would post to a context the test has not got.</summary>
    private sealed class SyncProgress(Action<(int, int)> report) : IProgress<(int Done, int Total)>
    {
        /// <summary>
        /// Calls the delegate on the caller's thread before Report returns.
        /// </summary>
        public void Report((int Done, int Total) value) => report(value);
    }
}
