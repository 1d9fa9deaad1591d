using System;
using System.IO;
using TalbeLor.Services;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// Where this person's files live. The data folder holds the settings, the licence, the log and
/// every other store; the older LAYON kept its own files under its own name, and those are only
/// ever read.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The data folder, created on first use: the one the services keep their files in
    /// (ServiceHost.DataDir). LAYON_DATA_DIR points it elsewhere, as the diagnostic modes do so
    /// that a run never touches the real settings; they set it after the start, so it is read
    /// on every use and handed on to the services.
    /// </summary>
    public static string DataDir
    {
        get
        {
            if (Environment.GetEnvironmentVariable("LAYON_DATA_DIR") is { Length: > 0 } set)
                ServiceHost.DataDir = set;
            Directory.CreateDirectory(ServiceHost.DataDir);
            return ServiceHost.DataDir;
        }
    }

    public static string SizePresetsPath => Path.Combine(DataDir, "size-presets.json");

    /// <summary>The older LAYON's folder (Windows), read but never written.</summary>
    private static string LegacyDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LAYON");

    public static string LegacyLicensePath => Path.Combine(LegacyDir, "license.json");

    public static string LegacySettingsPath => Path.Combine(LegacyDir, "settings.json");

    public static string Layon1SizePresetsPath => Path.Combine(LegacyDir, "size-presets.json");

    /// <summary>
    /// True when Windows runs this copy from a Microsoft Store package: packaged apps are installed
    /// under WindowsApps, and the Store updates them itself.
    /// </summary>
    public static bool FromStore => OperatingSystem.IsWindows() && StorePackage.Length > 0;

    /// <summary>The package folder's name (name_version_arch__publisher), or "" outside a package.</summary>
    public static string StorePackage
    {
        get
        {
            var parts = AppContext.BaseDirectory.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            int at = Array.FindIndex(parts, p => p.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
            return at >= 0 && at + 1 < parts.Length ? parts[at + 1] : "";
        }
    }
}
