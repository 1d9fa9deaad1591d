namespace TalbeLor.Core.Services;

/// <summary>
/// Puts photos in slots where they hardly need cropping. Each slot is filled
/// exactly once; the Hungarian method finds the assignment whose total crop
/// is smallest.
/// </summary>
public static class SlotFit
{
    // Crop costs are rounded to this step, so nearly equal fits tie.
    private const double CostStep = 0.05;

    // Below one step, so an exact tie still resolves to the page's own
    // order, yet small enough that it never outweighs a real difference in fit.
    private const double OrderWeight = 1e-5;

    /// <summary>
    /// Result[slot] is the index of the photo to place there. Photos
    /// without a usable aspect cost nothing in any slot.
    /// </summary>
    public static int[] Assign(
        IReadOnlyList<double?> photoAspects, IReadOnlyList<double> slotAspects)
    {
        var n = slotAspects.Count;
        if (photoAspects.Count != n)
            throw new ArgumentException("One photo entry per slot is required.", nameof(photoAspects));

        var cost = new double[n, n];
        for (var s = 0; s < n; s++)
        for (var k = 0; k < n; k++)
        {
            // Rounding to CostStep makes fits differing by under a step tie, so OrderWeight
            // decides between them. Crop is the absolute log of the aspect ratio, so 1.5 in a 1.0
            // slot costs the same as 1.0 in a 1.5 slot, about 0.41, rounded to 0.40.
            var crop = Math.Round(Crop(photoAspects[s], slotAspects[k]) / CostStep) * CostStep;
            // Rows are photos, columns are slots; distance between indices adds the order
            // tie-break.
            cost[s, k] = crop + OrderWeight * Math.Abs(s - k);
        }

        var slotOfPhoto = Solve(cost, n);
        var photoAtSlot = new int[n];
        // Solve returns a slot for each photo; this inverts it to a photo for each slot.
        for (var photo = 0; photo < n; photo++)
            photoAtSlot[slotOfPhoto[photo]] = photo;
        return photoAtSlot;
    }

    /// <summary>
    /// The mean of unrounded crops for the best assignment; zero for no slots. Photos without a
    /// usable aspect count as zero, lowering the mean.
    /// </summary>
    public static double BestMeanCrop(
        IReadOnlyList<double?> photoAspects, IReadOnlyList<double> slotAspects)
    {
        var n = slotAspects.Count;
        if (n == 0)
            return 0;
        var photoAtSlot = Assign(photoAspects, slotAspects);
        var sum = 0.0;
        for (var slot = 0; slot < n; slot++)
            sum += Crop(photoAspects[photoAtSlot[slot]], slotAspects[slot]);
        return sum / n;
    }

    private static double Crop(double? photoAspect, double slotAspect) =>
        photoAspect is > 0 and var aspect && double.IsFinite(aspect) && slotAspect > 0 && double.IsFinite(slotAspect)
            ? Math.Abs(Math.Log(slotAspect / aspect))
            : 0;

    // Hungarian method on a square matrix; the working arrays are 1-indexed.
    private static int[] Solve(double[,] cost, int n)
    {
        var rowReduction = new double[n + 1];
        var columnReduction = new double[n + 1];
        var forColumn = new int[n + 1];
        var parent = new int[n + 1];

        for (var row = 1; row <= n; row++)
        {
            forColumn[0] = row;
            var column = 0;
            var min = new double[n + 1];
            var done = new bool[n + 1];
            Array.Fill(min, double.PositiveInfinity);

            do
            {
                done[column] = true;
                var current = forColumn[column];
                var adjust = double.PositiveInfinity;
                var next = 0;
                for (var k = 1; k <= n; k++)
                {
                    if (done[k])
                        continue;
                    var reduced = cost[current - 1, k - 1] - rowReduction[current] - columnReduction[k];
                    if (reduced < min[k])
                    {
                        min[k] = reduced;
                        parent[k] = column;
                    }
                    // The smallest reduced cost among unvisited columns decides how far potentials
                    // move and which column is visited next.
                    if (min[k] < adjust)
                    {
                        adjust = min[k];
                        next = k;
                    }
                }
                for (var k = 0; k <= n; k++)
                {
                    if (done[k])
                    {
                        rowReduction[forColumn[k]] += adjust;
                        columnReduction[k] -= adjust;
                    }
                    else
                    {
                        min[k] -= adjust;
                    }
                }
                column = next;
            } while (forColumn[column] != 0);

            // Walks back along parent links, shifting rows one column along the path so the new
            // row ends up matched.
            do
            {
                var previous = parent[column];
                forColumn[column] = forColumn[previous];
                column = previous;
            } while (column != 0);
        }

        var assignment = new int[n];
        for (var column = 1; column <= n; column++)
            assignment[forColumn[column] - 1] = column - 1;
        return assignment;
    }
}
