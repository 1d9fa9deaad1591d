/*
 * Sorts layouts into display order by kind and then by category, and builds the group heading
 * shown above each layout.
 */
using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;

namespace TalbeLor.Core.Services;

public static class LayoutCatalog
{
    /// <summary>
    /// The sort is stable. Layouts are ordered by kind, then by category ignoring case with a null
    /// category treated as empty. Ties keep their input order.
    /// </summary>
    public static List<LayoutDefinition> InCategoryOrder(IEnumerable<LayoutDefinition> layouts) =>
        layouts.Select((layout, index) => (layout, index))
            .OrderBy(entry => entry.layout.Kind)
            .ThenBy(entry => entry.layout.Category ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.index)
            .Select(entry => entry.layout)
            .ToList();

    public static string Heading(LayoutDefinition layout)
    {
        var group = layout.Kind switch
        {
            LayoutKind.User => EngineStrings.YourTemplates,
            LayoutKind.Art => "ART",
            LayoutKind.Trend => EngineStrings.Trend,
            _ => EngineStrings.System,
        };

        var category = layout.Category?.Trim();
        // A blank or whitespace-only category gives just the group name. A Trend layout with
        // category " Travel " gives the Trend text followed by " · Travel".
        return string.IsNullOrEmpty(category) ? group : group + " · " + category;
    }
}
