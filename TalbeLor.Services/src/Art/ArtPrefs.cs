using System.IO;
using System.Text.Json;
using TalbeLor.Core.Models;
using TalbeLor.Storage;

namespace TalbeLor.Services.Art;

/// <summary>The Art Shop's own small persisted state. Separate from SettingsService so the two do not race when both write in one run.</summary>
public sealed class ArtPrefs
{
    private string _file;
    private string? _legacyFile;
    private Data? _cache;

    public ArtPrefs(string path, string? legacyPath = null)
    {
        _file = path;
        _legacyFile = legacyPath;
    }

    /// <summary>The prefs kept in the user's data folder.</summary>
    public static ArtPrefs Default() => new(Path.Combine(ServiceHost.DataDir, "art-prefs.json"));

    private Data Current => _cache ??= Load();

    /// <summary>The most recent published_at already shown to the user, in either file.</summary>
    public DateTimeOffset? LastAnnounced
    {
        get
        {
            // The legacy file is re-read on every access and never cached or written; only the
            // newer of the two timestamps counts, so an announcement seen in either file is not
            // repeated.
            var legacy = _legacyFile is { } legacyPath ? Read(legacyPath) : null;
            var current = Current.LastAnnounced;

            // With both present the later one wins, e.g. a current value from March and a legacy
            // one from May gives May.
            if (current is { } a && legacy?.LastAnnounced is { } b)
                return a > b ? a : b;

            return current ?? legacy?.LastAnnounced;
        }
    }

    /// <summary>True once the user has asked for the Art Shop badge to stop.</summary>
    public bool Muted => Current.Muted;

    public void MarkAnnounced(DateTimeOffset publishedAt)
    {
        Current.LastAnnounced = publishedAt;
        Save();
    }

    public void Mute()
    {
        Current.Muted = true;
        Save();
    }

    /// <summary>
    /// A missing or unreadable file starts from defaults: nothing announced, not muted.
    /// </summary>
    private Data Load() => Read(_file) ?? new Data();

    private static Data? Read(string file)
    {
        try
        {
            // Default, case-sensitive options are used here, matching Save, so the property names
            // must stay as they are.
            return File.Exists(file) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(file)) : null;
        }
        catch (Exception e)
        {
            ServiceHost.Error("Failed to read " + file, e);
            return null;
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Failures are logged but not rethrown, so the in-memory value stays set for this run
            // even when it is not persisted.
            AtomicFile.WriteAllText(_file, JsonSerializer.Serialize(Current));
        }
        catch (Exception e)
        {
            ServiceHost.Error("Failed to write " + _file, e);
        }
    }

    private sealed class Data
    {
        public DateTimeOffset? LastAnnounced { get; set; }
        public bool Muted { get; set; }
    }
}
