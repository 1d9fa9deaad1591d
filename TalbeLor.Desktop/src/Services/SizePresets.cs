using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Services;

/// <summary>A named page size that might be useful for several albums.</summary>
public sealed record SizePreset(string Name, double W, double H, double? BleedMm = null, double? SafeMm = null, int? Dpi = null);

/// <summary>
/// Size presets that exist outside this album's project file. A damaged or locked file yields an
/// empty list instead of interrupting the work.
/// </summary>
public static class SizePresets
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Set by Read when the file existed but could not be read on this thread.
    [ThreadStatic] private static bool _readFailed;

    /// <summary>The presets that accompany this person wherever LAYON is installed.</summary>
    public static List<SizePreset> Own() => Read(AppPaths.SizePresetsPath);

    /// <summary>
    /// Every size preset the older LAYON had written for this person, read without changing the
    /// older program. Windows only; elsewhere the catalogue is empty so the caller probes no
    /// path that cannot exist.
    /// </summary>
    public static List<SizePreset> Layon1() =>
        OperatingSystem.IsWindows() ? Read(AppPaths.Layon1SizePresetsPath) : new();

    public static void Add(SizePreset preset)
    {
        // The read-modify-write runs against the current file, so a preset added elsewhere since
        // the last read survives; the catalogue of the older version is never written.
        var presets = Own();
        // An unreadable file is left untouched so its stored presets are not overwritten.
        if (_readFailed) return;
        // Names match without regard to case, so "A4" replaces "a4" instead of sitting beside it.
        presets.RemoveAll(p =>
            string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
        presets.Add(preset);
        Write(presets);
    }

    public static void Remove(SizePreset preset)
    {
        var presets = Own();
        // Record equality compares every field, so only an exact match goes; nothing removed means
        // no write.
        if (presets.RemoveAll(p => p == preset) > 0) Write(presets);
    }

    private static List<SizePreset> Read(string path)
    {
        _readFailed = false;
        try
        {
            if (!File.Exists(path)) return new();
            var read = JsonSerializer.Deserialize<List<SizePreset>>(File.ReadAllText(path), Json);
            // Entries without a name or with a zero or negative side are dropped, and a file
            // holding JSON null reads as empty.
            return read?.Where(p => p != null && p.W > 0 && p.H > 0
                && !string.IsNullOrWhiteSpace(p.Name)).ToList()
                ?? new List<SizePreset>();
        }
        catch (Exception ex)
        {
            // Any read failure, including malformed JSON, is logged and becomes an empty list.
            Log.Error("Size presets could not be read: " + path, ex);
            _readFailed = true;
            return new List<SizePreset>();
        }
    }

    private static void Write(List<SizePreset> presets)
    {
        try
        {
            AtomicFile.WriteAllText(AppPaths.SizePresetsPath,
                JsonSerializer.Serialize(presets, Json));
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the caller sees no error and the old file stays as it
            // was.
            Log.Error("Size presets could not be saved", ex);
        }
    }
}
