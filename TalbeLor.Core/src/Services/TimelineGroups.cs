using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// Proposed groups in the proposal preview. Each group later becomes the photos of
/// one new collage (rebuilding the album sorted by date). NOTHING changes until the
/// photographer applies -- until then every operation here works on a copy.
/// </summary>
public static class TimelineGroups
{
    /// <summary>Current collages -> proposed groups, in album order.</summary>
    public static List<TimelineCollage> From(IEnumerable<IEnumerable<string>> photosPerCollage) =>
        photosPerCollage
            .Select((photos, index) => new TimelineCollage(index, photos.ToList()))
            .ToList();

    /// <summary>
    /// Split a group into two after the given photo (pick the
    /// photo where the new collage starts). The first part keeps its position — so a
    /// single collage is always one unbroken group from top to bottom, never the
    /// detached top/bottom halves the old in-card split could produce.
    /// </summary>
    public static List<TimelineCollage> Split(IReadOnlyList<TimelineCollage> groups, int group, int afterIndex)
    {
        // The input is never mutated. Every list and group is copied first, so the caller's
        // preview stays intact until apply.
        var list = Copy(groups);
        // An out-of-range group index returns the unchanged copy instead of throwing.
        if (group < 0 || group >= list.Count)
        {
            return list;
        }

        var photos = list[group].Photos;
        // afterIndex must leave at least one photo behind it. Splitting after the last photo would
        // create an empty group.
        if (afterIndex < 0 || afterIndex >= photos.Count - 1)
        {
            return list; // nothing to split (last photo, or out of range)
        }

        // The tail is materialised before RemoveRange, because Skip is lazy and would otherwise
        // read the list while it shrinks.
        var tail = photos.Skip(afterIndex + 1).ToList();
        photos.RemoveRange(afterIndex + 1, tail.Count);
        // The new group has a null Source because it does not come from an existing collage.
        // Example: [a,b,c,d] split after 1 gives [a,b] and a new [c,d].
        list.Insert(group + 1, new TimelineCollage(null, tail));
        return list;
    }

    /// <summary>
    /// Merge the group at `boundary` with the one below (connect
    /// the next collage). Click-only gesture, same philosophy as drag: no precise
    /// pointer work needed for a double spread.
    /// </summary>
    public static List<TimelineCollage> Merge(IReadOnlyList<TimelineCollage> groups, int boundary)
    {
        var list = Copy(groups);
        // The last group has nothing below it, so the boundary must be below Count - 1.
        if (boundary < 0 || boundary >= list.Count - 1)
        {
            return list;
        }

        // The lower group's photos are appended after this group's, which keeps the date order.
        list[boundary].Photos.AddRange(list[boundary + 1].Photos);
        list.RemoveAt(boundary + 1);
        return list;
    }

    /// <summary>
    /// Deterministic: move the border between groups
    /// `boundary` and `boundary+1` by `delta` photos — positive hands the next
    /// group's leading photos to this one, negative hands this one's trailing
    /// photos to the next. Empty groups are dropped; the caller bounds the delta by
    /// what a double spread can hold.
    /// </summary>
    public static List<TimelineCollage> ShiftBoundary(
        IReadOnlyList<TimelineCollage> groups,
        int boundary,
        int delta)
    {
        var list = Copy(groups);
        // A zero delta or a boundary with no next group returns the unchanged copy.
        if (boundary < 0 || boundary >= list.Count - 1 || delta == 0)
        {
            return list;
        }

        var left = list[boundary].Photos;
        var right = list[boundary + 1].Photos;
        if (delta > 0)
        {
            // The move is clamped to what the donor group holds. Example: a delta of 5 against 3
            // photos moves 3.
            var take = Math.Min(delta, right.Count);
            left.AddRange(right.Take(take));
            right.RemoveRange(0, take);
        }
        else
        {
            var take = Math.Min(-delta, left.Count);
            // Trailing photos go to the front of the next group in their original order. Example:
            // [a,b,c] [d] with a delta of -2 gives [a] [b,c,d].
            right.InsertRange(0, left.Skip(left.Count - take));
            left.RemoveRange(left.Count - take, take);
        }

        // A group emptied by the shift is removed, so a later boundary index may point at a
        // different pair.
        list.RemoveAll(g => g.Photos.Count == 0);
        return list;
    }

    /// <summary>
    /// Each group gets a new photo list, so the operations can change Photos without touching the
    /// caller's groups.
    /// </summary>
    private static List<TimelineCollage> Copy(IReadOnlyList<TimelineCollage> groups) =>
        groups.Select(g => new TimelineCollage(g.Source, g.Photos.ToList())).ToList();
}
