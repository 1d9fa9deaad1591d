/*
 * Tests AlbumSession, which ties a project to its .acalbum file. Create and Open read and write
 * that file, and MarkDirty, Save and SaveAs track unsaved changes. Relink finds moved photos
 * again. CountUsage tallies where each photo is placed, and SaveOwnTemplates keeps a user's
 * templates outside any one album. Files are made under DesktopData's folders, so the user's own
 * data folder is not touched.
 */
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Tests.Editor;
using Xunit;

namespace TalbeLor.Tests.Desktop;

public class AlbumSessionTests
{
    [Fact]
    public void AnAlbum_IsCreatedSavedSavedAsOpenedAndRelinked()
    {
        var work = DesktopData.Folder();
        var project = TestAlbum.Editor(3).Project;
        foreach (var photo in project.Photos)
        {
            // Each photo gets a real 60×40 file, and its recorded size is taken from that file, so
            // relinking can compare sizes later.
            photo.Path = DesktopData.Photo(Path.Combine(work, "shoot", photo.FileName), 60, 40);
            photo.FileSizeBytes = new FileInfo(photo.Path).Length;
        }

        // Create is expected to write the file at once, name the session after the file without
        // its extension, and start clean.
        var session = AlbumSession.Create(Path.Combine(work, "Trip.acalbum"), project);
        Assert.True(File.Exists(session.FilePath));
        Assert.Equal(("Trip", false), (session.Name, session.IsDirty));
        session.Project.ProjectName = "Summer";
        session.MarkDirty();
        Assert.True(session.IsDirty);
        session.Save();
        Assert.False(session.IsDirty);
        // The copies folder does not exist yet; SaveAs is expected to write there anyway and to
        // point FilePath at the new file, which Open reads next.
        session.SaveAs(Path.Combine(work, "copies", "Trip 2.acalbum"));
        Assert.Equal("Trip 2", session.Name);

        var opened = AlbumSession.Open(session.FilePath);
        Assert.Equal("Summer", opened.Project.ProjectName);
        Assert.Equal(TestAlbum.PhotosOn(project.Spreads[0]), TestAlbum.PhotosOn(opened.Project.Spreads[0]));
        Assert.Equal(0, opened.MissingPhotoCount);

        // The shoot moves: each photo is found again by its name, where the size matches too.
        Directory.CreateDirectory(Path.Combine(work, "moved"));
        // The whole shoot moves to moved/b.
        Directory.Move(Path.Combine(work, "shoot"), Path.Combine(work, "moved", "b"));
        // A 10×10 decoy with the first photo's name, under moved/a; the size differs, so relinking
        // is expected to skip it.
        DesktopData.Photo(Path.Combine(work, "moved", "a", project.Photos[0].FileName), 10, 10);
        // All three paths now point at the old folder.
        Assert.Equal(3, opened.MissingPhotoCount);
        // Relink searches below the given folder and returns how many photos it found again.
        Assert.Equal(3, opened.Relink(Path.Combine(work, "moved")));
        Assert.All(opened.Project.Photos, p => Assert.Equal(Path.Combine(work, "moved", "b", p.FileName), p.Path));
        // A relink changes the project, so the session is expected to need saving.
        Assert.True(opened.IsDirty);
        // Nothing is missing any more, so a second relink finds nothing.
        Assert.Equal(0, opened.Relink(work));
    }

    [Fact]
    public void AnAlbumThatCannotBeRead_OrBuiltInCode_IsNeverTakenForAFile()
    {
        var damaged = Path.Combine(DesktopData.Folder(), "damaged.acalbum");
        File.WriteAllText(damaged, "{ \"spreads\": [");
        Assert.ThrowsAny<Exception>(() => AlbumSession.Open(damaged));

        // A session built in code rather than by Create or Open cannot be saved, even with a file
        // path set, so the damaged file is not overwritten.
        var sample = new AlbumSession { Project = TestAlbum.Editor(2).Project, FilePath = damaged };
        Assert.False(sample.CanSave);
        Assert.Throws<InvalidOperationException>(sample.Save);
    }

    [Fact]
    public void Usage_CountsEveryPlacement_OnCollagesAndCover()
    {
        var session = new AlbumSession { Project = TestAlbum.Editor(4, 2).Project, FilePath = "usage.acalbum" };
        var first = session.Project.Photos[0];
        // The cover places the first photo once more; with its one collage placement, the test
        // expects a total of 2.
        session.Project.Cover = new Cover { Items = [new PhotoBox { Id = "cover_photo", PhotoId = first.Id }] };

        // CountUsage returns placements per photo id and also writes each photo's UsedCount.
        var usage = session.CountUsage();

        // All four photos are placed, so the result has four entries.
        Assert.Equal(4, usage.Count);
        Assert.Equal(2, usage[first.Id]);
        Assert.Equal(2, first.UsedCount);
        session.Project.Spreads.Clear();
        // With no collages, only the cover's photo is left, so photos placed nowhere get no entry.
        Assert.Single(session.CountUsage());
        // The counts are worked out afresh, not added to, so photo 1 drops back to 0.
        Assert.Equal(0, session.Project.Photos[1].UsedCount);
    }

    [Fact]
    public void OwnTemplates_AreKeptForEveryAlbum()
    {
        var session = new AlbumSession { Project = TestAlbum.Editor(3).Project, FilePath = "a.acalbum" };
        // The `!` asserts that a template was made for this spread.
        var template = session.Editor.SaveAsTemplate(session.Project.Spreads[0], "Mine", "Own")!;
        session.OwnTemplateIds.Add(template.Id);
        // Stored in the data folder that DesktopData redirects, not inside the album.
        session.SaveOwnTemplates();

        // A session for another album is expected to load the stored ids and list the template as
        // a User layout.
        var next = new AlbumSession { Project = new AlbumProject(), FilePath = "b.acalbum" };
        Assert.Contains(template.Id, next.OwnTemplateIds);
        Assert.Contains(next.Editor.Layouts, l => l.Id == template.Id && l.Kind == LayoutKind.User);
    }
}
