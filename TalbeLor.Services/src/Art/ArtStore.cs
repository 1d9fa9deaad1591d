using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Core.Models;
using TalbeLor.Storage;

namespace TalbeLor.Services.Art;

/// <summary>The Art Shop's installed designs, kept in a folder of their own.</summary>
public sealed class ArtStore(string folder)
{
    /// <summary>
    /// String enums and null omission keep designs.json readable; case-insensitive names tolerate
    /// hand edits.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The folder an ART design's images are extracted into.</summary>
    public string TexturesFolder => Path.Combine(Folder, "textures");

    /// <summary>ART's working folder for downloaded packages.</summary>
    public string DownloadsFolder => Path.Combine(Folder, "downloads");

    /// <summary>The engine id an ART design's layout takes, which keeps an installed design distinguishable from a user's own.</summary>
    public static string LayoutIdFor(string slug) => $"art_{slug}";

    public string Folder { get; } = folder;

    private string DesignsPath => Path.Combine(Folder, "designs.json");

    /// <summary>Every downloaded design. A missing or unreadable file is an empty store, never an exception.</summary>
    public List<LayoutDefinition> Load()
    {
        try
        {
            if (!File.Exists(DesignsPath))
                return [];

            var list = JsonSerializer.Deserialize<List<LayoutDefinition>>(File.ReadAllText(DesignsPath), Json) ?? [];
            // Every stored design is forced to Art kind whatever the file says.
            foreach (var d in list)
                d.Kind = LayoutKind.Art;

            // Entries without an id or without slots are dropped silently rather than failing the
            // load.
            return list.Where(d => !string.IsNullOrWhiteSpace(d.Id) && d.Slots.Count > 0).ToList();
        }
        catch (Exception e)
        {
            ServiceHost.Error("ART: failed to read " + DesignsPath, e);
            return [];
        }
    }

    /// <summary>True when this slug is already downloaded, to any version.</summary>
    public bool IsInstalled(string slug) => Load().Any(d => string.Equals(d.ArtSlug, slug, StringComparison.OrdinalIgnoreCase));

    /// <summary>The version of the download already on disk, for noticing the catalogue has something new. null when it is not installed at all.</summary>
    public int? InstalledVersion(string slug)
        => Load().FirstOrDefault(d => string.Equals(d.ArtSlug, slug, StringComparison.OrdinalIgnoreCase))?.ArtVersion;

    /// <summary>Reads a .lop into the store under this slug, replacing any copy already there.</summary>
    public LayoutDefinition Install(string packagePath, string slug, int? version = null)
    {
        // Images are extracted into the textures folder before the index is updated, so a package
        // that fails to read leaves designs.json untouched.
        var design = ArtPackageFile.Read(packagePath, TexturesFolder, slug);
        design.ArtSlug = slug;
        design.ArtVersion = version;
        design.Id = LayoutIdFor(slug);
        design.Kind = LayoutKind.Art;

        var all = LoadForWrite();
        // Matching on the id as well as the slug removes any entry already holding the art_ id, so
        // the store never holds two entries with one id.
        all.RemoveAll(d => string.Equals(d.ArtSlug, slug, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.Id, design.Id, StringComparison.OrdinalIgnoreCase));
        all.Add(design);
        Save(all);

        return design;
    }

    /// <summary>The whole design a .lop describes: its album, its pages and what colours it wears.</summary>
    public AlbumDesign ReadAlbum(string packagePath, string slug)
        => ArtPackageFile.ReadAlbum(packagePath, TexturesFolder, slug);

    /// <summary>Removes a downloaded design. True when there was one to remove.</summary>
    public bool Remove(string slug)
    {
        var all = Load();
        if (all.RemoveAll(d => string.Equals(d.ArtSlug, slug, StringComparison.OrdinalIgnoreCase)) == 0)
            return false;

        Save(all);

        return true;
    }

    /// <summary>Every stored entry as written, throwing when designs.json cannot be read so it is never overwritten.</summary>
    private List<LayoutDefinition> LoadForWrite()
        => File.Exists(DesignsPath) ? JsonSerializer.Deserialize<List<LayoutDefinition>>(File.ReadAllText(DesignsPath), Json) ?? [] : [];

    private void Save(List<LayoutDefinition> designs)
    {
        Directory.CreateDirectory(Folder);
        // Written atomically so a crash mid-write leaves the previous designs.json intact.
        AtomicFile.WriteAllText(DesignsPath, JsonSerializer.Serialize(designs, Json));
    }
}
