namespace TalbeLor.Core.Services;

/// <summary>
/// How true the layout's crop ratios are. Every pool template is shaped
/// on-screen in a square, so a set that tops and tails a landscape page is
/// authored at about 1.7:1 and sits on it fine. One that pads a landscape
/// page left and right was authored in a square and squashes every portrait
/// cell by the page-to-square factor. The album can be trimmed to the
/// designer's frame, or to what the pictures want — never both.
/// </summary>
public static class NaturalFit
{
    /// <summary>Below this a crop is invisible and should not override the page.</summary>
    public const double NoticeableCrop = 1.1;

    /// <summary>
    /// All cells must share one squash factor within 3%; mixed factors mean the layout was not
    /// uniformly stretched, so the page is kept.
    /// </summary>
    private const double SameFactorTolerance = 1.03;

    /// <summary>
    /// The frame, in content coordinates, that fills the page as the
    /// designer intended: the largest area of the content that no cell is
    /// asked to stretch. Photos fit without cropping, so a set that squashed
    /// its portrait cell by the page-to-square factor sits square in the
    /// middle rather than being cut down to a slice of the photo.
    /// </summary>
    public static FrameRect Area(
        IReadOnlyList<CollageComposer.Placement> cells,
        IReadOnlyList<double> photoAspects,
        double contentWidth,
        double contentHeight)
    {
        var page = new FrameRect(0, 0, contentWidth, contentHeight);
        if (cells.Count == 0 || contentWidth <= 0 || contentHeight <= 0) return page;

        var smallest = double.PositiveInfinity;
        var largest = 0d;
        var logSum = 0d;
        foreach (var cell in cells)
        {
            var photo = cell.PhotoIndex >= 0 && cell.PhotoIndex < photoAspects.Count
                ? photoAspects[cell.PhotoIndex] : 0;
            if (cell.W <= 0 || cell.H <= 0 || photo <= 0 || !double.IsFinite(photo))
                return page;

            // Ratio of the cell's real aspect on the page to its photo's. For example, a 0.5×1
            // cell on 600×300 is 1:1, and a 2:3 photo gives 1.5.
            var factor = cell.W * contentWidth / (cell.H * contentHeight) / photo;
            smallest = Math.Min(smallest, factor);
            largest = Math.Max(largest, factor);
            logSum += Math.Log(factor);
        }

        if (largest / smallest > SameFactorTolerance)
            return page;

        // The geometric mean balances factors above and below 1, so 1.5 and 1/1.5 carry equal
        // weight.
        var crop = Math.Exp(logSum / cells.Count);
        if (Math.Max(crop, 1 / crop) < NoticeableCrop)
            return page;

        if (crop > 1)
        {
            // A factor above 1 means cells are too wide, so the frame narrows and is centred. For
            // example, 600 ÷ 1.5 = 400 wide, with 100 mm either side.
            var width = contentWidth / crop;
            return new FrameRect((contentWidth - width) / 2, 0, width, contentHeight);
        }
        var height = contentHeight * crop;
        return new FrameRect(0, (contentHeight - height) / 2, contentWidth, height);
    }
}
