using SkiaSharp;

namespace TalbeLor.Tests.Desktop;

/// <summary>
/// The data folder the Desktop tests run in (LAYON_DATA_DIR, as the program's own diagnostic
/// modes set it), so no test touches this person's settings; and photos made for a test.
/// </summary>
internal static class DesktopData
{
    public static string Dir { get; } = Setup();

    /// <summary>Set before any test runs, so no service ever reads the real data folder.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Use() => _ = Dir;

    private static string Setup()
    {
        var dir = Path.Combine(Path.GetTempPath(), "talbelor-tests", "desktop-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("LAYON_DATA_DIR", dir);
        return dir;
    }

    /// <summary>A new folder for one test, under the data folder's parent.</summary>
    public static string Folder() =>
        Directory.CreateDirectory(Path.Combine(Dir + "-work", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Writes a one-colour photo (JPEG, or PNG by the name) and returns its path.</summary>
    public static string Photo(string path, int width, int height, SKColor? colour = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(colour ?? SKColors.SteelBlue);
        using var data = bitmap.Encode(path.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
