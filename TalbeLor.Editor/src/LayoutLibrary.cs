/*
 * Builds the layout catalog as one list by reading JSON layout lists tier by tier: the default
 * layouts file, then generated collage layouts, trend files, the supplied art designs and the
 * user's templates. Each tier stamps its Kind on every layout it adds. Generated layouts only fill
 * ids the default file lacks, while every later tier goes through Replace, so for a shared id
 * (compared ignoring case) the last tier wins: user over art over trend. Read is the shared loader
 * and turns a missing, empty or unreadable file into an empty list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Core.Models;

namespace TalbeLor.Editor;

/// <summary>
/// The placement catalog. Four tiers, deliberately separate:
/// * official layouts, which belong to every project;
/// * trend templates, loaded from the templates folder's trends/*.json so new
///   aesthetics and counts can ship without editing code;
/// * art layouts sharing real template/project JSON, while staying visually
///   separate from photo/trend templates;
/// * the user's own templates, which override any layout with the same id.
/// </summary>
public static class LayoutLibrary
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true, WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static List<LayoutDefinition> Load(string templatesFolder, string? userTemplatesPath,
        IEnumerable<LayoutDefinition>? artDesigns = null)
    {
        var layouts = new List<LayoutDefinition>();
        foreach (var layout in Read(Path.Combine(templatesFolder, "layouts.default.json")))
        {
            layout.Kind = LayoutKind.System;
            layouts.Add(layout);
        }
        // Checked against the list built so far, so a default-file layout with the same id keeps
        // its place and the generated one is dropped.
        foreach (var generated in CollageLayout.DefaultLayoutDefinitions())
            if (layouts.All(l => !string.Equals(l.Id, generated.Id, StringComparison.OrdinalIgnoreCase)))
            {
                generated.Kind = LayoutKind.System;
                layouts.Add(generated);
            }

        var trendFolder = Path.Combine(templatesFolder, "trends");
        if (Directory.Exists(trendFolder))
            foreach (var file in Directory.EnumerateFiles(trendFolder, "*.json")
                                          .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // A file named "film-grain_soft.json" yields the category "Film Grain Soft", used
                // only when the layout gives none.
                var category = TitleCase(Path.GetFileNameWithoutExtension(file));
                foreach (var layout in Read(file).Where(l => !string.IsNullOrWhiteSpace(l.Id) && l.Slots.Count > 0))
                {
                    layout.Kind = LayoutKind.Trend;
                    if (string.IsNullOrWhiteSpace(layout.Category)) layout.Category = category;
                    Replace(layouts, layout);
                }
            }

        // Art designs skip the id and slot check the file tiers apply.
        foreach (var design in artDesigns ?? [])
        {
            design.Kind = LayoutKind.Art;
            Replace(layouts, design);
        }
        if (userTemplatesPath is not null)
            foreach (var layout in Read(userTemplatesPath).Where(l => !string.IsNullOrWhiteSpace(l.Id) && l.Slots.Count > 0))
            {
                layout.Kind = LayoutKind.User;
                Replace(layouts, layout);
            }
        return layouts;
    }
    public static List<LayoutDefinition> Read(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<LayoutDefinition>>(File.ReadAllText(path), Json) ?? [] : []; }
        catch { return []; }
    }

    private static void Replace(List<LayoutDefinition> layouts, LayoutDefinition layout)
    {
        // Removing before adding means a replaced layout leaves its old position and lands at the
        // end of the list.
        layouts.RemoveAll(l => string.Equals(l.Id, layout.Id, StringComparison.OrdinalIgnoreCase));
        layouts.Add(layout);
    }
    private static string TitleCase(string raw) =>
        string.Join(' ', raw.Replace('_', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant()));
}
