using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Editor;
using TalbeLor.Services.Art;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// One open album: its project, the file it is kept in, whether it has changes that are not
/// saved, and the editor that works on it with the layout catalogue (built-in layouts, ART
/// designs and this person's own templates).
/// </summary>
public sealed class AlbumSession
{
    private static readonly ProjectSerializer Serializer = new();

    private readonly AlbumProject _project = new();
    private string _filePath = "";
    private AlbumEditor? _editor;
    private HashSet<string>? _ownTemplateIds;

    /// <summary>
    /// The installed ART designs, kept in the data folder.
    /// </summary>
    public static ArtStore Art => new(Path.Combine(AppPaths.DataDir, "art"));

    /// <summary>
    /// The designs the older GALREVIK installed (Windows), offered beside this version's own; null
    /// where there are none.
    /// </summary>
    public static ArtStore? Galrevik1Art
    {
        get
        {
            var folder = Path.Combine(Path.GetDirectoryName(AppPaths.LegacySettingsPath)!, "art");
            return OperatingSystem.IsWindows() && Directory.Exists(folder) ? new ArtStore(folder) : null;
        }
    }

    /// <summary>The built-in layout files (layouts.default.json, trends/) shipped beside the program.</summary>
    private static string TemplatesFolder => Path.Combine(AppContext.BaseDirectory, "templates");

    /// <summary>This person's own templates, shared by every album.</summary>
    private static string OwnTemplatesPath => Path.Combine(AppPaths.DataDir, "my-templates.json");

    /// <summary>
    /// The album. Once the editor exists this is the editor's project, which an undo or redo
    /// replaces with another object.
    /// </summary>
    public AlbumProject Project { get => _editor?.Project ?? _project; init => _project = value; }

    /// <summary>The .acalbum file the album is saved to.</summary>
    public string FilePath { get => _filePath; init => _filePath = Path.GetFullPath(value); }

    /// <summary>The album's name: its file name without the extension.</summary>
    public string Name => Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>
    /// True for an album opened from or created as a file. A session built in code (the
    /// self-tests' sample album, whose photos are placeholders) is never saved.
    /// </summary>
    public bool CanSave { get; private init; }

    public bool IsDirty { get; private set; }

    /// <summary>The cache of small copies of the photos, in the data folder.</summary>
    public ThumbnailCache Thumbnails { get; } = new(Path.Combine(AppPaths.DataDir, "thumbnails"));

    /// <summary>The editor over this album, with every layout it may use.</summary>
    public AlbumEditor Editor => _editor ??= new AlbumEditor(_project,
        LayoutLibrary.Load(TemplatesFolder, OwnTemplatesPath, Art.Load().Concat(Galrevik1Art?.Load() ?? [])));

    /// <summary>The ids of this person's own templates; <see cref="SaveOwnTemplates"/> keeps them.</summary>
    public HashSet<string> OwnTemplateIds => _ownTemplateIds ??=
        LayoutLibrary.Read(OwnTemplatesPath).Select(l => l.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Photos whose file is no longer where the album last found it.</summary>
    public int MissingPhotoCount => Project.Photos.Count(p => !File.Exists(p.Path));

    /// <summary>Reads an album file. A file that cannot be read throws, and nothing is opened.</summary>
    public static AlbumSession Open(string path) =>
        new() { FilePath = path, Project = Serializer.Deserialize(File.ReadAllText(path)), CanSave = true };

    /// <summary>Writes a new album to its file at once, so it exists (and is listed) from the start.</summary>
    public static AlbumSession Create(string path, AlbumProject project)
    {
        var session = new AlbumSession { FilePath = path, Project = project, CanSave = true };
        Directory.CreateDirectory(Path.GetDirectoryName(session.FilePath)!);
        session.Write(session.FilePath);
        return session;
    }

    public void MarkDirty() => IsDirty = true;

    public void Save() => Write(FilePath);

    /// <summary>Writes the album to another file, which it is kept in from then on.</summary>
    public void SaveAs(string path)
    {
        var full = Path.GetFullPath(path);
        Write(full);
        _filePath = full;
    }

    private void Write(string path)
    {
        if (!CanSave) throw new InvalidOperationException("This album shows placeholder photos and is never saved.");
        AtomicFile.WriteAllText(path, Serializer.Serialize(Project));
        IsDirty = false;
    }

    public PhotoAsset? Photo(string id) => Project.Photos.FirstOrDefault(p => p.Id == id);

    public PhotoAsset? PhotoAtPath(string path) => Project.Photos.FirstOrDefault(p => p.Path == path);

    /// <summary>
    /// How often each photo is placed, on the collages and the cover, by photo id; photos not
    /// placed are not listed. Each photo's <see cref="PhotoAsset.UsedCount"/> is brought up to date.
    /// </summary>
    public Dictionary<string, int> CountUsage()
    {
        var usage = Project.Spreads.SelectMany(s => s.Items)
            .Concat(Project.Cover?.Items ?? [])
            .Select(b => b.PhotoId).OfType<string>()
            .GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        foreach (var photo in Project.Photos)
            photo.UsedCount = usage.GetValueOrDefault(photo.Id);
        return usage;
    }

    /// <summary>
    /// Finds the missing photos under <paramref name="root"/> and its folders, by file name (and
    /// by size where the album knows it), and points the album at them. Returns how many were found.
    /// </summary>
    public int Relink(string root)
    {
        var missing = Project.Photos.Where(p => !File.Exists(p.Path)).ToList();
        if (missing.Count == 0) return 0;
        var found = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .ToLookup(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
        int fixedCount = 0;
        foreach (var photo in missing)
        {
            var name = string.IsNullOrEmpty(photo.FileName) ? Path.GetFileName(photo.Path) : photo.FileName;
            var match = found[name].FirstOrDefault(f => photo.FileSizeBytes is not { } size || new FileInfo(f).Length == size);
            if (match is null) continue;
            photo.Path = match;
            fixedCount++;
        }
        if (fixedCount > 0) MarkDirty();
        return fixedCount;
    }

    /// <summary>Keeps this person's own templates, as the editor holds them now, for every album.</summary>
    public void SaveOwnTemplates()
    {
        var own = Editor.Layouts.Where(l => OwnTemplateIds.Contains(l.Id)).ToList();
        AtomicFile.WriteAllText(OwnTemplatesPath, System.Text.Json.JsonSerializer.Serialize(own, LayoutLibrary.Json));
    }
}
