using System.IO;
using System.Linq;
using System.Text.Json;
using TalbeLor.Services.Licensing;
using TalbeLor.Storage;

namespace TalbeLor.Services.Proofing;

/// <summary>
/// Settings for the proofing service.
///
/// SHARED, deliberately: the current settings live in one folder that
/// every edition reads, so setting the key once configures them all.
/// An older edition's own copy is only read as a fallback.
/// The write is atomic, so readers always see a whole file.
/// </summary>
public sealed class ProofingStore
{
    private readonly string _folder;
    private readonly string? _legacyFolder;

    /// <param name="folder">Where to keep the current ones (shared).</param>
    /// <param name="legacyFolder">Where an older edition kept its own
    /// copy, only read as a fallback and never written.</param>
    public ProofingStore(string folder, string? legacyFolder = null)
    {
        _folder = folder;
        _legacyFolder = legacyFolder;
    }

    private string ConfigPath => Path.Combine(_folder, "proofing.json");
    private string ArchivePath => Path.Combine(_folder, "proofing-archived.json");

    public string? ApiKey
    {
        get
        {
            // Precedence for the key: the licence, then the environment variable, then this
            // folder's file, then the older edition's file. A whitespace-only value at any level
            // falls through to the next.
            string? fromLicense = LicenseState.Current?.ProofToken;
            if (!string.IsNullOrWhiteSpace(fromLicense)) return fromLicense.Trim();

            string? env = Environment.GetEnvironmentVariable("GALREVIK_PROOF_API_KEY");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

            // A stored key that is whitespace-only still hides the legacy one, because ?? only
            // skips null, and the result is then null.
            string? stored = Own().ApiKey ?? Legacy().ApiKey;
            return string.IsNullOrWhiteSpace(stored) ? null : stored.Trim();
        }
    }

    /// <summary>
    /// True when the licence carries <c>proof_partial_update</c>: the
    /// only time a proof link may restrict itself to some pages.
    /// Without a licence this is false.
    /// </summary>
    public static bool PartialUpdates =>
        LicenseState.Current?.ProofPartialUpdate == true;

    /// <summary>
    /// WHO is proofing through this machine, shared between the places
    /// that email (the offline pack and the online one) so the reply
    /// address and the sign-off agree no matter which path was used.
    /// </summary>
    public (string? Email, string? Name) Photographer()
    {
        Settings own = Own();
        Settings old = Legacy();
        // Each field falls back separately, so the email may come from the shared file while the
        // name comes from the legacy one.
        return (own.PhotographerEmail ?? old.PhotographerEmail,
                own.PhotographerName ?? old.PhotographerName);
    }

    public void RememberPhotographer(string email, string name)
    {
        // Read-modify-write keeps the other settings; saving a fresh Settings would wipe the key
        // or the photographer.
        Settings s = Own();
        s.PhotographerEmail = email;
        s.PhotographerName = name;
        Save(s);
    }

    public void SaveApiKey(string apiKey)
    {
        Settings s = Own();
        s.ApiKey = apiKey.Trim();
        Save(s);
    }

    // ---- albums you do not want in the overview ---------------------
    //
    // A LIST ON ITS OWN FILE, deliberately not a field of the settings:
    // that settings file is overwritten by every save.

    private HashSet<string>? _archived;

    /// <summary>
    /// Loaded once per store instance and then cached, so a change another process makes to the
    /// file is not seen afterwards.
    /// </summary>
    private HashSet<string> Archived => _archived ??= LoadArchive();

    public bool IsArchived(string albumPath) => Archived.Contains(albumPath);

    public void SetArchived(string albumPath, bool archived)
    {
        // The in-memory set changes even when the write below fails, so the hide state holds for
        // this session but is lost on restart.
        if (archived) Archived.Add(albumPath);
        else Archived.Remove(albumPath);

        try
        {
            Directory.CreateDirectory(_folder);
            // The whole set is written to the shared folder. Once that file exists, the legacy
            // list is no longer read at all.
            AtomicFile.WriteAllText(ArchivePath,
                JsonSerializer.Serialize(Archived.ToList()));
        }
        catch (Exception ex)
        {
            ServiceHost.Error("proofing archive could not be saved", ex);
        }
    }

    private HashSet<string> LoadArchive()
    {
        // The shared file is tried first, then the legacy one. The first one that parses to a list
        // wins, with no merging between them.
        string?[] candidates = [ArchivePath,
            _legacyFolder is null ? null : Path.Combine(_legacyFolder, "proofing-archived.json")];

        foreach (string? path in candidates)
        {
            try
            {
                if (path is null || !File.Exists(path)) continue;
                List<string>? list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
                // Matching ignores case because Windows paths do, so C:\A.album and c:\a.album
                // count as the same album.
                if (list is not null) return new(list, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                ServiceHost.Error(path + " could not be read", ex);
            }
        }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    private Settings Own() => Read(ConfigPath);

    /// <summary>
    /// The older edition's settings, kept only as a fallback for reads.
    /// They are never written back.
    /// </summary>
    private Settings Legacy()
    {
        if (_legacyFolder is null) return new Settings();
        return Read(Path.Combine(_legacyFolder, "proofing.json"));
    }

    private static Settings Read(string path)
    {
        try
        {
            // A file containing the JSON literal null deserializes to null and becomes empty
            // settings, the same as a missing file.
            if (File.Exists(path)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception ex)
        {
            ServiceHost.Error(path + " could not be read", ex);
        }
        return new Settings();
    }

    private void Save(Settings settings)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            AtomicFile.WriteAllText(ConfigPath, JsonSerializer.Serialize(settings, Json));
        }
        catch (Exception ex)
        {
            ServiceHost.Error("proofing.json could not be saved", ex);
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed class Settings
    {
        public string? ApiKey { get; set; }
        public string? PhotographerEmail { get; set; }
        public string? PhotographerName { get; set; }
    }
}
