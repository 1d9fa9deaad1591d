/*
 * Runs the built program as a process of its own in its command-line modes. Each test checks the
 * exit code, the printed lines and the files that mode writes. The album is built lazily on first
 * use and then read by the tests that need one. Run starts the host with the dll path and the
 * test's arguments. It drains both output streams while it waits, then returns the exit code with
 * standard output followed by standard error.
 */
using System.Diagnostics;
using TalbeLor.Desktop.Services;
using Xunit;

namespace TalbeLor.Tests.Desktop;

/// <summary>
/// The program's command-line modes, each run once as a user runs it: the built program
/// (GALREVIK.dll beside the tests) in a process of its own, on an album the test makes. The
/// stand-in this test process started answers it too (TALBELOR_SERVER is inherited).
/// </summary>
public class ProgramModesTests
{
    /// <summary>
    /// Lazy builds the album in a fresh folder on first use only. The shots, store-shots, roundtrip
    /// and timing tests then work on that one file.
    /// </summary>
    private static readonly Lazy<string> Shared = new(() => MainWindowTests.Album(DesktopData.Folder()));

    [Fact]
    public void Shots_WriteTheStartTheAlbumAndTheSixthCollage()
    {
        var output = Path.Combine(DesktopData.Folder(), "shots");
        // For this mode the output folder comes first and the album second.
        var (code, text) = Run("--shots", output, Shared.Value);
        Assert.Equal(0, code);
        // The sixth collage's file and its pixel size are reported on a printed line as well as
        // written.
        Assert.Contains("saved 3_collage6.png 1440x900", text);
        // Each picture must be over 10,000 bytes, not merely present, and the file name is the
        // failure message.
        Assert.All(new[] { "1_start.png", "2_album.png", "3_collage6.png" },
            name => Assert.True(new FileInfo(Path.Combine(output, name)).Length > 10_000, name));
    }

    [Fact]
    public void StoreShots_WriteEveryCollageTheEditorTheExportAndArt()
    {
        var output = Path.Combine(DesktopData.Folder(), "store");
        var (code, text) = Run("--store-shots", output, Shared.Value);
        Assert.Equal(0, code);
        Assert.Contains("saved collage_6.png 1920x1080", text);
        // The program's whole output is the failure message, so a missing file shows what the mode
        // printed.
        Assert.All(new[] { "start.png", "collage_1.png", "editor.png", "export.png", "art.png" },
            name => Assert.True(File.Exists(Path.Combine(output, name)), text));
        // The mode keeps its settings under the output folder's data directory, with file names
        // turned off.
        Assert.Contains("\"ShowFileNames\": false", File.ReadAllText(Path.Combine(output, "data", "settings.json")));
        // The album is copied into the output's album folder under its own file name.
        Assert.True(File.Exists(Path.Combine(output, "album", Path.GetFileName(Shared.Value))));
    }

    [Fact]
    public void Roundtrip_SavesACopyThatOpens()
    {
        // The test creates no copies folder itself, so the copy only opens if the mode makes that
        // folder.
        var copy = Path.Combine(DesktopData.Folder(), "copies", "Copy.acalbum");
        var (code, text) = Run("--roundtrip", Shared.Value, copy);
        // Comparing one tuple checks the code and the exact message together, and Trim drops the
        // trailing newline.
        Assert.Equal((0, $"saved a copy of {Shared.Value} as {copy}"), (code, text.Trim()));
        // The copy keeps all six collages of the album.
        Assert.Equal(6, AlbumSession.Open(copy).Project.Spreads.Count);
    }

    [Fact]
    public void RenderTiming_TimesEachSpreadInEachMode()
    {
        // After the album come the width and height of the render, 400 by 200.
        var (code, text) = Run("--render-timing", Shared.Value, "400", "200");
        Assert.Equal(0, code);
        // Empty entries are dropped, so the final newline adds no line. Any text on standard error
        // would still add lines and break the count.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Each spread is timed quick and advanced, each cold and again: 6 spreads × 4 = 24 lines.
        Assert.Equal(6 * 4, lines.Length);
        // Only the quick renders are held to the requested 400x200; the advanced line just needs
        // some size.
        Assert.Matches(@"^spread 1 quick cold +\d+ ms  400x200", lines[0]);
        Assert.Matches(@"^spread 6 advanced again +\d+ ms  \d+x\d+", lines[^1]);
    }

    [Fact]
    public void AdvancedTiming_EntersAndLeavesTheEditorTwice()
    {
        // After the album come the names of controls to hide: one that exists and one that
        // doesn't.
        var (code, text) = Run("--advanced-timing", Shared.Value, "TopBar", "NoSuchControl");
        Assert.Equal(0, code);
        Assert.Contains("hidden for the experiment: TopBar", text);
        Assert.DoesNotContain("NoSuchControl", text);
        Assert.Contains("enter the advanced editor (2):", text);
        // Splitting on the phrase gives one more part than it has occurrences, so 3 parts mean 2
        // returns.
        Assert.Equal(2, text.Split("EnterAdvanced returned").Length - 1);
        Assert.Contains("cells in the dictionary:", text);
    }

    [Fact]
    public void Faces_SelfTest_AndEyedropperCheck_SayWhatTheyCan()
    {
        var photo = DesktopData.Photo(Path.Combine(DesktopData.Folder(), "face.jpg"), 80, 60);
        // The whole output is compared with \n line ends: no face detector, and one row marked
        // none for the photo.
        Assert.Equal((0, $"detector available: False\nnone  -     -     {photo}\n"), Run("--faces", photo));

        var (code, text) = Run("--selftest", "spreadview");
        // Exit code 1 is the only signal here; the message just has to name the missing self-test.
        Assert.Equal(1, code);
        Assert.Contains("no self-test is built", text);

        // On Windows this test leaves the eyedropper check unrun.
        if (!OperatingSystem.IsWindows()) Assert.Contains("the eyedropper check is for Windows", Run("--eyedropper-check").Output);
    }

    /// <summary>Runs the built program with these arguments; its exit code and what it printed.</summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        // The host named in DOTNET_HOST_PATH is used when that variable is set, otherwise dotnet
        // from the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The dll is expected beside the test assembly. ArgumentList passes each argument whole,
        // so paths with spaces stay one argument.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GALREVIK.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both streams are read before waiting. A child blocked on a full stderr pipe would
        // otherwise never exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // If the program runs past 240 seconds, its whole process tree is killed and the timeout
        // names the arguments.
        if (!process.WaitForExit(240_000))
        {
            process.Kill(true);
            throw new TimeoutException(string.Join(' ', args));
        }
        // Standard error is appended after standard output, not interleaved, so assertions see all
        // of stdout first.
        return (process.ExitCode, output.Result + errors.Result);
    }
}
