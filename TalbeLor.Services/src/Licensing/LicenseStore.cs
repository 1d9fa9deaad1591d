using System.Text.Json;
using TalbeLor.Storage;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// The stored licence, one JSON file in the data folder. The licence an older edition kept at
/// <paramref name="legacyPath"/> is read (on Windows only) while this folder holds none; it is never written.
/// </summary>
public sealed class LicenseStore(string folder, string? legacyPath = null)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string FilePath => Path.Combine(folder, "license.json");

    /// <summary>The stored licence; null when there is none or it can't be read.</summary>
    public StoredLicense? Load() =>
        Read(FilePath) ?? (legacyPath is not null && OperatingSystem.IsWindows() ? Read(legacyPath) : null);

    public void Save(StoredLicense license)
    {
        try
        {
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(license, Json));
        }
        catch (Exception e)
        {
            ServiceHost.Error("Licence: could not save " + FilePath, e);
        }
    }

    public void Delete()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception e)
        {
            ServiceHost.Error("Licence: could not delete " + FilePath, e);
        }
    }

    /// <summary>A missing, unreadable or keyless file reads as no licence.</summary>
    private static StoredLicense? Read(string path)
    {
        try
        {
            return File.Exists(path) && JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(path)) is { Key.Length: > 0 } license
                ? license
                : null;
        }
        catch (Exception e)
        {
            ServiceHost.Error("Licence: could not read " + path, e);
            return null;
        }
    }
}
