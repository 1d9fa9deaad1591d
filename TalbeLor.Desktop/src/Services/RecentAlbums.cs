using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// The albums this person worked on, newest first, kept as recent.json in the data folder. The
/// list also shows albums found in the album folders that were never opened here.
/// </summary>
public static class RecentAlbums
{
    private const int Max = 100;

    private static string FilePath => Path.Combine(AppPaths.DataDir, "recent.json");

    /// <summary>Puts an album at the top of the list.</summary>
    public static void Touch(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var tracked = Read();
        tracked.Insert(0, Path.GetFullPath(path));
        // The merge drops the later spellings of the same file and keeps the list short.
        tracked = RecentProjectList.Order(tracked, [], Max);
        // Its folder is where the next album is looked for and made.
        SettingsStore.Current.LastFolder = Path.GetDirectoryName(Path.GetFullPath(path));
        SettingsStore.Save();
        try
        {
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(tracked));
        }
        catch (Exception ex)
        {
            Log.Error("recent albums could not be saved", ex);
        }
    }

    /// <summary>
    /// The albums that still exist: the opened ones first, then the other albums in the last
    /// folder and the default album folder, most recently changed first.
    /// </summary>
    public static List<string> List()
    {
        var tracked = Read().Where(File.Exists);
        var folders = new[]
        {
            SettingsStore.Current.LastFolder,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GALREVIK Albums"),
        };
        var discovered = new List<(string, DateTime)>();
        foreach (var folder in folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                discovered.AddRange(Directory.EnumerateFiles(folder!, "*.acalbum")
                    .Select(f => (f, File.GetLastWriteTimeUtc(f))));
            }
            catch (Exception ex)
            {
                Log.Error("album folder could not be listed: " + folder, ex);
            }
        }
        return RecentProjectList.Order(tracked, discovered, Max);
    }

    private static List<string> Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            Log.Error("recent albums could not be read", ex);
        }
        return new();
    }
}
