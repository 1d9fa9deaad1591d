/*
 * Tests UndoHistory on its own: the depth cap, the refusal to record an unchanged snapshot, and
 * which readings an undone snapshot keeps for a photo that now points at another file.
 */
using TalbeLor.Core.Models;
using TalbeLor.Editor;
using Xunit;

namespace TalbeLor.Tests.Editor;

public class UndoHistoryTests
{
    [Fact]
    public void History_KeepsTheLastSixtyStepsAndRecordsOnlyRealChanges()
    {
        var history = new UndoHistory();
        var project = new AlbumProject();
        // MaxDepth + 1 pushes, step 0 to MaxDepth, one more than the history keeps.
        for (int i = 0; i <= UndoHistory.MaxDepth; i++)
        {
            project.ProjectName = $"step {i}";
            history.Push(project);
        }

        Assert.False(history.PushIfChanged(history.Snapshot(project), project));
        int undone = 0;
        while (history.Undo(project) is { } earlier) { project = earlier; undone++; }
        Assert.Equal(UndoHistory.MaxDepth, undone);
        // The cap dropped step 0, so undoing runs out at step 1 with redo still available.
        Assert.Equal("step 1", project.ProjectName);
        Assert.True(history.CanRedo);
    }

    [Fact]
    public void Undo_KeepsTheSnapshotsReadingsForAPhotoRelinkedToAnotherFile()
    {
        var history = new UndoHistory();
        var project = new AlbumProject { Photos = [new PhotoAsset { Id = "p", Path = "/a.jpg", WidthPx = 300, FileSizeBytes = 1 }] };
        history.Push(project);
        (project.Photos[0].Path, project.Photos[0].WidthPx, project.Photos[0].FileSizeBytes) = ("/b.jpg", 900, 2);

        var restored = history.Undo(project)!.Photos[0];

        // Path, width and size come back as the snapshot recorded them, not as the relinked file
        // has them.
        Assert.Equal(("/a.jpg", 300, 1L), (restored.Path, restored.WidthPx, restored.FileSizeBytes));
    }
}
