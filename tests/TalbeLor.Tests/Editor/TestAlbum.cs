using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;

namespace TalbeLor.Tests.Editor;

/// <summary>An album as the program opens one: photos in the library, the layout catalogue
/// loaded by <see cref="LayoutLibrary"/>, and an <see cref="AlbumEditor"/> over both.</summary>
internal static class TestAlbum
{
    public static readonly List<LayoutDefinition> Layouts =
        LayoutLibrary.Load(Path.Combine(Path.GetTempPath(), "talbelor-no-templates"), null);

    /// <summary><paramref name="photos"/> photos, landscape and portrait in turn, taken an hour
    /// apart in two sessions a week apart, built into <paramref name="collages"/> collages.</summary>
    public static AlbumEditor Editor(int photos, int collages = 1)
    {
        var project = new AlbumProject();
        for (int i = 0; i < photos; i++)
        {
            bool landscape = i % 2 == 0;
            project.Photos.Add(new PhotoAsset
            {
                Id = $"p{i:00}", FileName = $"p{i:00}.jpg", Path = $"/photos/p{i:00}.jpg",
                WidthPx = landscape ? 3000 : 2000, HeightPx = landscape ? 2000 : 3000,
                Orientation = landscape ? "landscape" : "portrait",
                DateTaken = new DateTime(2024, 5, 1).AddHours(i).AddDays(i < photos / 2 ? 0 : 7),
            });
        }

        var editor = new AlbumEditor(project, [.. Layouts]);
        if (photos > 0) editor.BuildAutoAlbum(new AutoBuildPlan(collages, true, true, AutoDensity.Medium));
        editor.History.Clear();
        return editor;
    }

    public static List<string> PhotosOn(Spread spread) =>
        spread.Items.Where(b => b.PhotoId != null).Select(b => b.PhotoId!).ToList();
}
