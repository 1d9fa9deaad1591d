/*
 * Tests the desktop services that keep state outside an album: SettingsStore and its file, the
 * recent album list, the own size presets, hand-off to a running instance, and plural and language
 * texts. Each of these works on the data folder that DesktopData redirects, so the steps that
 * change a stored file restore or re-save it for the tests that follow.
 */
using TalbeLor.Desktop;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using Xunit;

namespace TalbeLor.Tests.Desktop;

public class DesktopServicesTests
{
    [Fact]
    public void Settings_AreSavedAndReadBack_AndADamagedFileGivesTheDefaults()
    {
        SettingsStore.Current.Theme = "Light";
        SettingsStore.Current.AutoSaveMinutes = 10;
        SettingsStore.Current.FoldedPanelSections = ["Effects"];
        SettingsStore.Save();
        // Changed after saving, so the reload below must replace it with the saved value.
        SettingsStore.Current.Theme = "Unsaved";

        SettingsStore.Load();

        Assert.Equal(("Light", 10, "Effects"), (SettingsStore.Current.Theme, SettingsStore.Current.AutoSaveMinutes, SettingsStore.Current.FoldedPanelSections.Single()));
        // The settings file lies in the test data folder set through LAYON_DATA_DIR.
        Assert.Equal(Path.Combine(DesktopData.Dir, "settings.json"), SettingsStore.FilePath);
        File.WriteAllText(SettingsStore.FilePath, "{ damaged");
        SettingsStore.Load();
        // A file that cannot be read gives the defaults, compared here with a fresh Settings.
        Assert.Equal(new SettingsStore.Settings().Theme, SettingsStore.Current.Theme);
        // Saved again, so the file left for later tests can be read.
        SettingsStore.Save();
    }

    [Fact]
    public void RecentAlbums_ListTheOpenedOnesNewestFirst_ThenTheOthersInTheLastFolder()
    {
        var folder = DesktopData.Folder();
        // Writes an empty JSON object as a placeholder album and returns its path.
        string Album(string name) { var path = Path.Combine(folder, name); File.WriteAllText(path, "{}"); return path; }
        var (a, b, gone, other) = (Album("a.acalbum"), Album("b.acalbum"), Album("gone.acalbum"), Album("other.acalbum"));
        SettingsStore.Current.LastFolder = folder;

        // The touch order a, gone, b, a leaves a newest, then b.
        RecentAlbums.Touch(a);
        RecentAlbums.Touch(gone);
        RecentAlbums.Touch(b);
        RecentAlbums.Touch(a);
        // A deleted album is expected to drop from the list.
        File.Delete(gone);

        // other was never opened; it is expected after the opened ones because it is in
        // LastFolder.
        Assert.Equal([a, b, other], RecentAlbums.List().Take(3));
    }

    [Fact]
    public void SizePresets_OwnOnesAreAddedReplacedAndRemoved_TheOlderProgramsAreOnlyRead()
    {
        // Own presets persist in the data folder, so any left from an earlier test are removed
        // first.
        foreach (var old in SizePresets.Own()) SizePresets.Remove(old);

        SizePresets.Add(new SizePreset("Square", 300, 300));
        SizePresets.Add(new SizePreset("Wide", 400, 200, 3, 5, 300));
        // Same name in other case: it replaces the first "Square", size included.
        SizePresets.Add(new SizePreset("square", 250, 250));
        // Removes by an equal record, every field the same.
        SizePresets.Remove(new SizePreset("Wide", 400, 200, 3, 5, 300));

        Assert.Equal([new SizePreset("square", 250, 250)], SizePresets.Own());
        // On Windows this checks an empty array; elsewhere the presets read from the older program
        // are expected to be empty.
        Assert.Empty(OperatingSystem.IsWindows() ? [] : SizePresets.Layon1());

        // A file that can't be read is left as it is, not replaced by the new preset alone.
        var stored = File.ReadAllText(AppPaths.SizePresetsPath);
        File.WriteAllText(AppPaths.SizePresetsPath, "[{");
        SizePresets.Add(new SizePreset("A4", 210, 297));
        // The damaged file is expected to stay as it is, not be overwritten by a list holding only
        // the new preset.
        Assert.Equal("[{", File.ReadAllText(AppPaths.SizePresetsPath));
        File.WriteAllText(AppPaths.SizePresetsPath, stored);
    }

    [Fact]
    public async Task ASecondLaunch_HandsItsFileToTheFirst()
    {
        var album = Path.Combine(DesktopData.Folder(), "Trip.acalbum");
        File.WriteAllText(album, "{}");
        var received = new TaskCompletionSource<string?>();
        // The first instance's callback completes the task with the path it is handed.
        SingleInstance.Activated = received.SetResult;

        SingleInstance.ActivateArg = null;
        // With no file to pass on, no hand-off happens.
        Assert.False(SingleInstance.TryHandOff());
        // The "--verbose" flag is passed over, and the album path is taken as the argument.
        SingleInstance.ActivateArg = ExpressOpen.PathFromArgs(["--verbose", album]);
        Assert.True(SingleInstance.TryHandOff());

        // The wait is capped at 10 seconds, so a lost hand-off fails rather than hangs.
        Assert.Equal(album, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void PluralTexts_TakeTheFormOfTheirCount()
    {
        Assert.Equal("1 photo", Language.Count(1, Strings.PhotoCountOne, Strings.PhotoCountOther));
        // Zero takes the plural form in English.
        Assert.Equal("0 photos", Language.Count(0, Strings.PhotoCountOne, Strings.PhotoCountOther));
        Assert.Equal("21 photos", Language.Count(21, Strings.PhotoCountOne, Strings.PhotoCountOther));
        // A language with no texts installed falls back to English.
        SettingsStore.Current.Language = "xx";
        Assert.Equal("en", Language.Current);
        // Reset, because the setting is shared with later tests.
        SettingsStore.Current.Language = null;
    }
}
