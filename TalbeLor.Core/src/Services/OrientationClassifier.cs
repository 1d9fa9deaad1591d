/*
 * Classifies slots, printed boxes and photos as landscape, portrait or square, flags photo and box
 * orientations that clash, and counts how many photos a slot set can seat by shape. Slot sizes are
 * fractions scaled by spread width and page height. When either of those is not positive, 600 by
 * 300 mm is used instead.
 */
namespace TalbeLor.Core.Services;

public static class OrientationClassifier
{
    private const double DefaultSpreadWidthMm = 600;
    private const double DefaultPageHeightMm = 300;

    /// <summary>
    /// Slots judged by their size on the page, the way an album is laid
    /// out: a slot at least as wide as it is tall takes a landscape print.
    /// </summary>
    public static SlotShape MatchSlot(
        double slotW, double slotH,
        double spreadWidthMm, double pageHeightMm)
    {
        // Slot width is scaled by spread width and height by page height. A 0.25 × 0.5 slot on 600
        // × 300 is 150 × 150 and counts as landscape, because equal sides go to landscape.
        var width = slotW * (spreadWidthMm > 0 ? spreadWidthMm : DefaultSpreadWidthMm);
        var height = slotH * (pageHeightMm > 0 ? pageHeightMm : DefaultPageHeightMm);
        return width >= height ? SlotShape.Landscape : SlotShape.Portrait;
    }

    /// <summary>A box matched by its printed size.</summary>
    public static SlotShape MatchBox(double widthMm, double heightMm) =>
        widthMm >= heightMm ? SlotShape.Landscape : SlotShape.Portrait;

    public static SlotShape Classify(double slotW, double slotH, double spreadWidthMm, double pageHeightMm)
    {
        var width = slotW * (spreadWidthMm > 0 ? spreadWidthMm : DefaultSpreadWidthMm);
        var height = slotH * (pageHeightMm > 0 ? pageHeightMm : DefaultPageHeightMm);
        // Zero or negative height counts as square, which avoids dividing by zero.
        if (height <= 0) return SlotShape.Square;
        var ratio = width / height;
        // A 0.3 × 0.5 slot on 600 × 300 gives 180 / 150 = 1.2, which is landscape. Ratios strictly
        // between 0.83 and 1.2 count as square.
        if (ratio >= 1.2) return SlotShape.Landscape;
        if (ratio <= 0.83) return SlotShape.Portrait;
        return SlotShape.Square;
    }

    public static SlotShape FromAspect(double aspect)
    {
        // The square band runs from 0.9 to 1.1 inclusive.
        if (aspect > 1.1) return SlotShape.Landscape;
        if (aspect < 0.9) return SlotShape.Portrait;
        return SlotShape.Square;
    }

    public static bool IsMismatch(int photoWidthPx, int photoHeightPx, double boxWidthMm, double boxHeightMm)
    {
        // Any non-positive dimension means no clash. A square photo or box never clashes either.
        if (photoWidthPx <= 0 || photoHeightPx <= 0 || boxWidthMm <= 0 || boxHeightMm <= 0) return false;
        var photo = FromAspect((double)photoWidthPx / photoHeightPx);
        var box = FromAspect(boxWidthMm / boxHeightMm);
        return (photo == SlotShape.Landscape && box == SlotShape.Portrait)
            || (photo == SlotShape.Portrait && box == SlotShape.Landscape);
    }

    public static int MatchScore(IReadOnlyList<SlotShape> slots, IReadOnlyList<SlotShape> photos)
    {
        int slotLandscape = Count(slots, SlotShape.Landscape);
        int slotPortrait = Count(slots, SlotShape.Portrait);
        int photoLandscape = Count(photos, SlotShape.Landscape);
        int photoPortrait = Count(photos, SlotShape.Portrait);
        // Three landscape slots and one portrait slot against one landscape photo and three
        // portrait photos score 1 + 1 = 2. Square slots and photos never score.
        return Math.Min(slotLandscape, photoLandscape) + Math.Min(slotPortrait, photoPortrait);
    }

    private static int Count(IReadOnlyList<SlotShape> list, SlotShape value)
    {
        int count = 0;
        for (int i = 0; i < list.Count; i++) if (list[i] == value) count++;
        return count;
    }
}
