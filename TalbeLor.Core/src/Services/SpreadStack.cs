using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

// Photo boxes, elements and texts share one z scale. They are stored in
// three lists but composed as one stack. Layers without a stored position
// keep their list order: photo boxes beneath everything, elements below
// texts, and texts on top.
public static class SpreadStack
{
    public static List<object> Order(Spread spread)
    {
        var layers = new List<(object Layer, long Z, int Kind, int Index)>();
        for (var i = 0; i < spread.Items.Count; i++)
            layers.Add((spread.Items[i], spread.Items[i].Z ?? long.MinValue, 0, i));
        for (var i = 0; i < spread.Elements.Count; i++)
            layers.Add((spread.Elements[i], spread.Elements[i].Z ?? long.MaxValue - 1, 1, i));
        for (var i = 0; i < spread.Texts.Count; i++)
            layers.Add((spread.Texts[i], spread.Texts[i].Z ?? long.MaxValue, 2, i));
        return layers.OrderBy(l => l.Z).ThenBy(l => l.Kind).ThenBy(l => l.Index)
            .Select(l => l.Layer).ToList();
    }

    /// <summary>True once any layer carries a stored position.</summary>
    public static bool IsExplicit(Spread spread) =>
        spread.Items.Any(b => b.Z.HasValue)
        || spread.Elements.Any(e => e.Z.HasValue)
        || spread.Texts.Any(t => t.Z.HasValue);

    /// <summary>Places a layer in stack position; false when it is already there.</summary>
    public static bool MoveTo(Spread spread, object layer, int target)
    {
        var order = Order(spread);
        var at = order.IndexOf(layer);
        // Targets outside the stack clamp to its ends; a layer not in the spread returns false.
        target = Math.Clamp(target, 0, Math.Max(0, order.Count - 1));
        if (at < 0 || at == target)
            return false;
        order.RemoveAt(at);
        order.Insert(target, layer);
        // Rewrites Z for every layer as 0..n-1, so after any move the whole spread becomes
        // explicit.
        Apply(spread, order);
        return true;
    }

    public static void Apply(Spread spread, IReadOnlyList<object> order)
    {
        for (var z = 0; z < order.Count; z++)
        {
            switch (order[z])
            {
                case PhotoBox box: box.Z = z; break;
                case ElementItem element: element.Z = z; break;
                case TextItem text: text.Z = z; break;
            }
        }
        Realign(spread.Items, order.OfType<PhotoBox>());
        Realign(spread.Elements, order.OfType<ElementItem>());
        Realign(spread.Texts, order.OfType<TextItem>());
    }

    /// <summary>
    /// Each list is reordered to match the stack, so list order agrees with Z. When the counts
    /// differ the list is left as is.
    /// </summary>
    private static void Realign<T>(List<T> list, IEnumerable<T> ordered)
    {
        var reordered = ordered.ToList();
        if (reordered.Count != list.Count)
            return;
        list.Clear();
        list.AddRange(reordered);
    }
}
