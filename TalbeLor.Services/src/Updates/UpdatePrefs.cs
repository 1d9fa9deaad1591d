using System.Text.Json;
using TalbeLor.Storage;

namespace TalbeLor.Services.Updates;

/// <summary>The update check's own small persisted state: the version the user chose to skip.</summary>
public sealed class UpdatePrefs(string path)
{
    private Data? _cache;

    private Data Current => _cache ??= Read();

    /// <summary>The version the user skipped; the quiet check at startup does not offer it again.</summary>
    public string? SkippedVersion => Current.SkippedVersion;

    public void Skip(string version)
    {
        Current.SkippedVersion = version;
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(Current));
        }
        catch (Exception e)
        {
            ServiceHost.Error("Failed to write " + path, e);
        }
    }

    /// <summary>A missing or unreadable file starts from defaults: nothing skipped.</summary>
    private Data Read()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) ?? new Data() : new Data();
        }
        catch (Exception e)
        {
            ServiceHost.Error("Failed to read " + path, e);
            return new Data();
        }
    }

    private sealed class Data
    {
        public string? SkippedVersion { get; set; }
    }
}
