/*
 * Assigns photos to slots through SlotFit.Assign and scores each assignment by photos moved from
 * their own position, orientation clashes and mean crop. The Best comparer ranks the scored
 * matches. Shapes come from ShapeOf, which the signature and summary helpers also use. Photo
 * aspects may be null when unknown.
 */
using TalbeLor.Core.Texts;

namespace TalbeLor.Core.Services;

/// <summary>
/// PhotoOfSlot maps each slot index to a photo index. Moved, Opposed and Demoted are slot counts.
/// MeanCrop is the average log ratio between slot and photo aspect.
/// </summary>
public sealed record LayoutMatch(
    int[] PhotoOfSlot,
    int Moved,
    int Opposed,
    int Demoted,
    double MeanCrop)
{
    public bool KeepsOrder => Moved == 0;
}

public static class LayoutMatcher
{
    private const double CropStep = 0.05;

    /// <summary>
    /// A null, non-positive, NaN or infinite aspect is treated as square.
    /// </summary>
    public static SlotShape ShapeOf(double? aspect) =>
        aspect is double a && a > 0 && double.IsFinite(a)
            ? OrientationClassifier.FromAspect(a)
            : SlotShape.Square;

    /// <summary>
    /// For example, aspects [1.5, 0.67, null] give "hvs". Unknown aspects count as square here.
    /// </summary>
    public static string Signature(IEnumerable<double?> aspects)
    {
        var codes = new List<char>();
        foreach (var aspect in aspects)
        {
            codes.Add(ShapeOf(aspect) switch
            {
                SlotShape.Landscape => 'h',
                SlotShape.Portrait => 'v',
                _ => 's',
            });
        }
        return new string(codes.ToArray());
    }

    public static string Summary(IReadOnlyList<double?> photoAspects)
    {
        int horizontal = 0, vertical = 0, square = 0;
        foreach (var aspect in photoAspects)
        {
            // Unknown aspects are skipped, so the counts cover known photos only. If none are
            // known, the result is an empty string.
            if (aspect is null) continue;
            switch (ShapeOf(aspect))
            {
                case SlotShape.Landscape: horizontal++; break;
                case SlotShape.Portrait: vertical++; break;
                default: square++; break;
            }
        }

        var parts = new List<string>(3);
        if (horizontal > 0) parts.Add(string.Format(EngineStrings.Horizontal, horizontal));
        if (vertical > 0) parts.Add(string.Format(EngineStrings.Vertical, vertical));
        if (square > 0) parts.Add(string.Format(EngineStrings.Square, square));
        return string.Join(", ", parts);
    }

    public static LayoutMatch Match(IReadOnlyList<double?> photoAspects, IReadOnlyList<double> slotAspects)
    {
        // The loop reads one entry per slot and uses each entry as an index into photoAspects, so
        // every entry must be a valid photo index.
        var assignment = SlotFit.Assign(photoAspects, slotAspects);

        var slotCount = slotAspects.Count;
        int moved = 0, opposed = 0, demoted = 0;
        double cropSum = 0;
        for (int s = 0; s < slotCount; s++)
        {
            var photo = assignment[s];
            if (photo != s) moved++;

            var aspect = photoAspects[photo];
            if (aspect is not double ratio) continue;

            var photoShape = ShapeOf(ratio);
            var slotShape = ShapeOf(slotAspects[s]);
            // A square photo never clashes. A landscape or portrait photo in a square slot counts
            // as demoted. In the opposite orientation it counts as opposed.
            if (photoShape != SlotShape.Square && slotShape != photoShape)
            {
                if (slotShape == SlotShape.Square) demoted++; else opposed++;
            }

            // A slot of 1.5 holding a photo of 1.0 adds |ln 1.5| ≈ 0.405. Slots with unknown or
            // invalid aspects add nothing but still count in the divisor.
            if (slotAspects[s] > 0 && double.IsFinite(slotAspects[s]))
                cropSum += Math.Abs(Math.Log(slotAspects[s] / ratio));
        }

        // With no slots the mean crop is 0, which avoids dividing by zero.
        return new LayoutMatch(assignment, moved, opposed, demoted, slotCount == 0 ? 0 : cropSum / slotCount);
    }

    public static string Detail(LayoutMatch match)
    {
        var parts = new List<string>(3);
        if (match.Moved > 0)
            parts.Add(EngineLanguage.Count(match.Moved, EngineStrings.PhotoChangesPlaceOne, EngineStrings.PhotosChangePlacesOther));
        if (match.Opposed > 0)
            parts.Add(EngineLanguage.Count(match.Opposed, EngineStrings.PhotoCroppedTheOtherWayOne, EngineStrings.PhotosCroppedTheOtherWayOther));
        if (match.Demoted > 0)
            parts.Add(EngineLanguage.Count(match.Demoted, EngineStrings.PhotoInASquareFrameOne, EngineStrings.PhotosInSquareFramesOther));
        return string.Join(" · ", parts);
    }

    public static readonly IComparer<LayoutMatch> Best = Comparer<LayoutMatch>.Create(Compare);

    /// <summary>
    /// Nulls sort last. A match that keeps order ranks first, then fewer opposed, then fewer
    /// demoted. Last comes mean crop, rounded to 0.05 steps so near-equal crops tie: 0.12 rounds to
    /// step 2 and 0.14 to step 3.
    /// </summary>
    private static int Compare(LayoutMatch? a, LayoutMatch? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return 1;
        if (b is null) return -1;

        var order = b.KeepsOrder.CompareTo(a.KeepsOrder);
        if (order != 0) return order;

        var opposed = a.Opposed.CompareTo(b.Opposed);
        if (opposed != 0) return opposed;

        var demoted = a.Demoted.CompareTo(b.Demoted);
        if (demoted != 0) return demoted;

        return Math.Round(a.MeanCrop / CropStep).CompareTo(Math.Round(b.MeanCrop / CropStep));
    }
}
