/*
 * Tests how RecentProjectList.Order merges tracked project paths with projects found on disk, and
 * how ThumbnailCache derives cache file paths from a photo's file and orientation.
 */
using TalbeLor.Storage;
using Xunit;

namespace TalbeLor.Tests.Storage;

public class RecentAndThumbnailTests
{
    [Fact]
    public void RecentProjects_ListTrackedOnesFirstThenTheNewestFoundOnDisk()
    {
        var root = Path.GetTempPath();
        string A(string name) => Path.Combine(root, name);
        DateTime day = new(2024, 6, 1);

        // Tracked paths come first in their own order, with the empty entry dropped and the path
        // with a trailing separator treated as the same b. Disk finds follow, newest first,
        // skipping a because it is already tracked: new (day + 3), then old (day). With a limit of
        // 4, older (day − 1) falls off.
        var list = RecentProjectList.Order(
            [A("b.acalbum"), "", A("b.acalbum") + Path.DirectorySeparatorChar, A("a.acalbum")],
            [(A("old.acalbum"), day), (A("a.acalbum"), day.AddDays(5)), (A("new.acalbum"), day.AddDays(3)), (A("older.acalbum"), day.AddDays(-1))],
            4);

        Assert.Equal([A("b.acalbum"), A("a.acalbum"), A("new.acalbum"), A("old.acalbum")], list);
        // A limit of 0 gives an empty list even when paths are tracked.
        Assert.Empty(RecentProjectList.Order([A("a.acalbum")], [], 0));
    }

    [Fact]
    public void ThumbnailCache_KeysChangeWithTheFileAndItsOrientation()
    {
        var cache = new ThumbnailCache(Directory.CreateTempSubdirectory("talbelor-thumbs").FullName);
        var photo = Path.Combine(cache.Directory, "photo.png");
        File.WriteAllBytes(photo, [1, 2, 3]);

        var key = cache.GetCachePath(photo)!;
        Assert.StartsWith(cache.Directory, key);
        Assert.EndsWith(".png", key);
        // Orientation 1 yields the same path as giving no orientation, while 6 yields a different
        // one.
        Assert.Equal(key, cache.GetCachePath(photo, 1));
        Assert.NotEqual(key, cache.GetCachePath(photo, 6));
        Assert.False(cache.IsCached(photo));
        // IsCached only checks whether a file exists at the cache path.
        File.WriteAllBytes(key, [0]);
        Assert.True(cache.IsCached(photo));
        Assert.Equal(Path.ChangeExtension(key, ".focus"), ThumbnailCache.GetFocusPath(key));

        // Changing the photo's content (3 bytes to 4) changes its cache path, so stale thumbnails
        // are not reused.
        File.WriteAllBytes(photo, [1, 2, 3, 4]);
        Assert.NotEqual(key, cache.GetCachePath(photo));
        // A photo that does not exist has no cache path.
        Assert.Null(cache.GetCachePath(Path.Combine(cache.Directory, "missing.jpg")));
        Directory.Delete(cache.Directory, true);
    }
}
