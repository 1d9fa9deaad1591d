using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Art;

/// <summary>
/// An ART package: a zip holding design.json (one page design) or album.json (a whole-album
/// design), and the background pictures they use under images/.
/// </summary>
public static class ArtPackageFile
{
    private const string DesignEntry = "design.json";
    private const string AlbumEntry = "album.json";
    private const string ImagesFolder = "images/";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = { new JsonStringEnumConverter() } };

    /// <summary>Reads a page design; its pictures are extracted into <paramref name="texturesFolder"/>/<paramref name="slug"/>.</summary>
    public static LayoutDefinition Read(string packagePath, string texturesFolder, string slug)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        var design = Entry<LayoutDefinition>(zip, DesignEntry, AlbumEntry, EngineStrings.NotAnARTPackageDesignJsonIsMissing,
                         EngineStrings.ThisPackageIsAWholeAlbumDesignNotAPageDesign, EngineStrings.ThePackageSDesignJsonIsEmpty);
        Extract(zip, design, Path.Combine(texturesFolder, slug));
        return design;
    }

    /// <summary>Reads a whole-album design; its pictures are extracted into <paramref name="texturesFolder"/>/<paramref name="slug"/>.</summary>
    public static AlbumDesign ReadAlbum(string packagePath, string texturesFolder, string slug)
    {
        using var zip = ZipFile.OpenRead(packagePath);
        var album = Entry<AlbumDesign>(zip, AlbumEntry, DesignEntry, EngineStrings.NotAnARTPackageAlbumJsonIsMissing,
                        EngineStrings.ThisPackageIsAPageDesignNotAWholeAlbumDesign, EngineStrings.ThePackageSAlbumJsonIsEmpty);
        if (album.Spreads.Count == 0)
            throw new InvalidDataException(EngineStrings.TheAlbumDesignHasNoCollages);
        foreach (var spread in album.Spreads)
            Extract(zip, spread, Path.Combine(texturesFolder, slug));
        album.ArtSlug = slug;
        return album;
    }

    /// <summary>Packs a page design with the pictures it uses. The design itself is left as it is.</summary>
    public static void Write(string packagePath, LayoutDefinition design)
    {
        if (string.IsNullOrWhiteSpace(design.Id))
            throw new InvalidDataException(EngineStrings.TheDesignHasNoId);
        Pack(packagePath, DesignEntry, design, copy => [copy]);
    }

    /// <summary>Packs a whole-album design with the pictures its collages use.</summary>
    public static void WriteAlbum(string packagePath, AlbumDesign design)
    {
        if (design.Spreads.Count == 0)
            throw new InvalidDataException(EngineStrings.TheAlbumDesignHasNoCollages);
        Pack(packagePath, AlbumEntry, design, copy => copy.Spreads);
    }

    private static T Entry<T>(ZipArchive zip, string name, string otherKind, string missing, string wrongKind, string empty) where T : class
    {
        if (zip.GetEntry(name) is not { } entry)
            throw new InvalidDataException(zip.GetEntry(otherKind) is null ? missing : wrongKind);
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException(empty);
    }

    /// <summary>Writes a copy of the design whose pictures point into images/, and the pictures beside it.</summary>
    private static void Pack<T>(string packagePath, string entryName, T design, Func<T, IEnumerable<LayoutDefinition>> pages) where T : class
    {
        var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(design, Json), Json)!;
        var packed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A picture used twice is packed once; one that is no longer on disk keeps its path.
        foreach (var page in pages(copy))
            MapPictures(page, path => !File.Exists(path) ? path
                : packed.TryGetValue(path, out var name) ? name
                : packed[path] = ImagesFolder + packed.Count + Path.GetExtension(path));

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(packagePath))!);
        File.Delete(packagePath);
        using var zip = ZipFile.Open(packagePath, ZipArchiveMode.Create);
        using (var stream = zip.CreateEntry(entryName).Open())
            JsonSerializer.Serialize(stream, copy, Json);
        foreach (var (path, name) in packed)
            zip.CreateEntryFromFile(path, name);
    }

    /// <summary>Extracts the pictures a page uses and points it at them.</summary>
    private static void Extract(ZipArchive zip, LayoutDefinition page, string folder) =>
        MapPictures(page, path =>
        {
            if (!path.StartsWith(ImagesFolder, StringComparison.Ordinal) || zip.GetEntry(path) is not { } entry)
                return path;
            var target = Path.Combine(folder, Path.GetFileName(path));
            Directory.CreateDirectory(folder);
            entry.ExtractToFile(target, overwrite: true);
            return target;
        });

    /// <summary>Every picture a page's background refers to: the flat image and the photo of each fill.</summary>
    private static void MapPictures(LayoutDefinition page, Func<string, string> map)
    {
        if (page.Background is not { } background) return;
        if (!string.IsNullOrEmpty(background.ImagePath)) background.ImagePath = map(background.ImagePath);
        foreach (var fill in new[] { background.Fill, background.Whole, background.Left, background.Right })
            if (fill is { PhotoPath: { Length: > 0 } photo }) fill.PhotoPath = map(photo);
    }
}
