using System.Text.Json;
using TalbeLor.Core.Models;
using TalbeLor.Storage;

namespace TalbeLor.Editor.Geometry;

/// <summary>
/// The cover templates kept in one folder, one <c>&lt;id&gt;.json</c> per template. A template is
/// imported once from the lab's PSD, whose size, resolution and guides
/// <see cref="PsdCoverTemplateReader"/> reads; afterwards it loads from its JSON without opening
/// the PSD again. A damaged file is skipped rather than failing the whole list.
/// </summary>
public sealed class CoverTemplateStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _folder;

    public CoverTemplateStore(string folder) => _folder = folder;

    /// <summary>The templates the older edition kept in the Windows roaming data folder; read
    /// only.</summary>
    public CoverTemplateStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LAYON", "cover-templates"))
    {
    }

    /// <summary>Every readable template in the folder, by name; none when the folder does not
    /// exist.</summary>
    public IReadOnlyList<CoverTemplate> LoadAll()
    {
        if (!Directory.Exists(_folder)) return [];
        List<CoverTemplate> templates = [];
        foreach (string file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            try
            {
                // A file that holds no template, or one without an id, is not a template.
                if (JsonSerializer.Deserialize<CoverTemplate>(File.ReadAllText(file), Json) is { } template
                    && !string.IsNullOrWhiteSpace(template.Id))
                {
                    templates.Add(template);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        return templates.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Reads a cover PSD and keeps it as a template. A PSD with the same file name
    /// replaces the template imported from it before. Throws when the file is not a PSD.</summary>
    public CoverTemplate ImportFromPsd(string path)
    {
        CoverTemplate template = PsdCoverTemplateReader.Read(path);
        AtomicFile.WriteAllText(Path.Combine(_folder, template.Id + ".json"), JsonSerializer.Serialize(template, Json));
        return template;
    }
}
