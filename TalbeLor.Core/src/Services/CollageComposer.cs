namespace TalbeLor.Core.Services;

/// <summary>
/// CollageComposer — deterministic page composer.
///
/// Given the photo aspect ratios (in layout order) and the page aspect ratio,
/// it partitions the page into non-overlapping rectangles, one per photo, with
/// each rectangle's shape as close to its photo's shape as the page allows.
/// Below eight photos the placement is a guillotine (recursive split) search
/// over aspect buckets. From eight photos on, balanced grids are used, and up
/// to twelve photos guillotine designs are added after them. Where reordering
/// is allowed, the layout order, ascending aspect and descending aspect are
/// all tried.
/// </summary>
public static class CollageComposer
{
    // --- wizard support ----------------------------------------------------

    /// <summary>
    /// How many cell-rectangle variants the layout wizard offers per page.
    /// </summary>
    public const int WizardVariantCount = 8;

    /// <summary>
    /// From this photo count on, grid packings are used first.
    /// </summary>
    private const int GridThreshold = 8;

    // Log-aspect range that the buckets span.
    private const double LnMin = -2.6;
    private const double LnMax = 2.6;

    /// <summary>
    /// Area floor, divided by a split's leaf count, below which the split's
    /// smallest cell is penalised.
    /// </summary>
    private const double MinCellFloor = 0.38;

    /// <summary>
    /// Weight of the small-cell penalty.
    /// </summary>
    private const double MinCellWeight = 9.0;

    /// <summary>
    /// Cell aspect at or past which (or at or below its inverse) a cell counts as a slice.
    /// </summary>
    private const double SliceAspect = 3.0;

    /// <summary>
    /// Crop factor at or past which a slice cell is rejected.
    /// </summary>
    private const double SliceCrop = 1.8;

    // Crop factor at or past which any cell is rejected.
    private const double MaxCropFactor = 3.0;

    /// <summary>
    /// Root designs costing more than this above the cheapest one are not offered.
    /// </summary>
    private const double GuillotineCostMargin = 70.0;

    private const int GuillotineMixMax = 12;

    /// <summary>
    /// How many variants the repeat-avoiding composition asks for.
    /// </summary>
    private const int RepeatAvoidancePool = 12;

    /// <summary>The number of row-count distributions tried per row count.</summary>
    private const int ExtraRowPatternCount = 3;

    /// <summary>
    /// One cell per photo, as fractions 0..1 of the page with a top-left
    /// origin: PhotoIndex tells which photo fills the cell.
    /// </summary>
    public readonly record struct Placement(int PhotoIndex, double X, double Y, double W, double H);

    /// <summary>
    /// One guillotine node: a leaf holding one photo, or a split of two children.
    /// </summary>
    private sealed class Node
    {
        public double Aspect;
        public double Penalty;
        public int Leaf = -1; // index into the reordered aspects when a leaf

        /// <summary>Leaves below this node.</summary>
        public int Leaves = 1;

        /// <summary>The smallest leaf area share below this node (1.0 for a single photo).</summary>
        public double MinArea = 1.0;

        public bool Vertical; // only internal nodes
        public Node? A;
        public Node? B;
    }

    /// <summary>
    /// Compose all <paramref name="aspects"/> (in layout order) into a page of
    /// <paramref name="targetAspect"/>, with <paramref name="allowReorder"/> for
    /// where the ordering is effectively a choice, and return the cells
    /// indexed by photo, in layout order. Deterministic and self-contained.
    /// </summary>
    public static List<Placement> Compose(IReadOnlyList<double> aspects, double targetAspect, bool allowReorder = true)
    {
        var variants = ComposeVariants(aspects, targetAspect, allowReorder, 1);
        return variants.Count > 0 ? variants[0] : new List<Placement>();
    }

    /// <summary>
    /// The layout wizard's entry point: composes the variants together with
    /// their mirror images, picks the first one whose signature is neither of
    /// the two most recent ones, else the first that differs from the most
    /// recent one, else the first candidate, and reports the chosen signature.
    /// </summary>
    public static (List<Placement> Placements, string SelectedSignature) ComposeAvoidingRepeats(
        IReadOnlyList<double> aspects, double targetAspect, IReadOnlyList<string> recentSignatures)
    {
        var variants = ComposeVariants(aspects, targetAspect, false, RepeatAvoidancePool);
        if (variants.Count == 0)
        {
            return (new List<Placement>(), string.Empty);
        }

        var candidates = new List<(string Geometry, List<Placement> Cells)>();
        var seenGeometry = new HashSet<string>();
        foreach (var variant in variants)
        {
            // Each variant is offered as is, mirrored left-right and mirrored top-bottom;
            // identical geometries are kept once, first seen winning.
            foreach (var candidateCells in new[] { variant, Mirror(variant, false), Mirror(variant, true) })
            {
                string geometry = GeometrySignature(candidateCells);
                if (seenGeometry.Add(geometry))
                {
                    candidates.Add((geometry, candidateCells));
                }
            }
        }

        string? recent = recentSignatures.Count > 0 ? recentSignatures[^1] : null;
        string? older = recentSignatures.Count > 1 ? recentSignatures[^2] : null;

        foreach (var (geometry, chosen) in candidates)
        {
            // A null recent or older never equals a geometry string, so a short history rules
            // nothing out.
            if (geometry != recent && geometry != older)
            {
                return (chosen, geometry);
            }
        }

        foreach (var (geometry, chosen) in candidates)
        {
            if (geometry != recent)
            {
                return (chosen, geometry);
            }
        }

        // Reached only when every candidate matches the most recent signature; candidates is never
        // empty here because variants is not.
        return (candidates[0].Cells, candidates[0].Geometry);
    }

    /// <summary>
    /// Reflect a finished page's cells: <c>horizontal</c> is left-right,
    /// otherwise top-bottom. The results are sorted top-to-bottom, then
    /// left-to-right, and each cell keeps its photo index.
    /// </summary>
    public static List<Placement> Mirror(IReadOnlyList<Placement> cells, bool horizontal)
    {
        var result = new List<Placement>(cells.Count);
        foreach (var cell in cells)
        {
            result.Add(horizontal
                ? new Placement(cell.PhotoIndex, 1.0 - cell.X - cell.W, cell.Y, cell.W, cell.H)
                : new Placement(cell.PhotoIndex, cell.X, 1.0 - cell.Y - cell.H, cell.W, cell.H));
        }

        // Exact equality on Y is used, so rows with float-noise differences in Y sort apart.
        result.Sort((a, b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        return result;
    }

    /// <summary>
    /// Up to <paramref name="maxVariants"/> presentable arrangements, best
    /// first. A single photo fills the whole page.
    /// </summary>
    public static List<List<Placement>> ComposeVariants(
        IReadOnlyList<double> aspects, double targetAspect, bool allowReorder, int maxVariants)
    {
        int n = aspects.Count;
        if (n <= 0 || maxVariants <= 0)
        {
            return new List<List<Placement>>();
        }

        double target = SafeTarget(targetAspect);
        var safe = SafeAspects(aspects);

        if (n == 1)
        {
            return new List<List<Placement>>
            {
                new List<Placement> { new Placement(0, 0, 0, 1, 1) },
            };
        }

        if (n >= GridThreshold)
        {
            var variants = GridVariants(safe, target, maxVariants, preserveOrder: !allowReorder);

            // Up to twelve photos, guillotine designs not already among the
            // grids fill up the remaining variant slots.
            if (n <= GuillotineMixMax && variants.Count < maxVariants)
            {
                // Geometry signatures ignore photo assignment, so a guillotine design that merely
                // repeats a grid's rectangles is skipped.
                var seen = new HashSet<string>(variants.Select(GeometrySignature));
                foreach (var more in GuillotineVariants(safe, target, allowReorder, maxVariants, withFallback: false))
                {
                    if (!seen.Add(GeometrySignature(more)))
                    {
                        continue;
                    }

                    variants.Add(more);
                    if (variants.Count >= maxVariants)
                    {
                        break;
                    }
                }
            }

            return variants;
        }

        return GuillotineVariants(safe, target, allowReorder, maxVariants, withFallback: true);
    }

    /// <summary>
    /// The guillotine search: root designs sorted by cost, one per structural
    /// signature, within the cost margin of the cheapest, filtered by the
    /// presentability rules. With withFallback, the cheapest design is
    /// returned when none is presentable.
    /// </summary>
    private static List<List<Placement>> GuillotineVariants(
        double[] safe, double target, bool allowReorder, int maxVariants, bool withFallback)
    {
        int n = safe.Length;
        int buckets = BucketsFor(n);

        var roots = new List<(Node Node, int[] Order)>();
        foreach (var order in Orderings(safe, allowReorder))
        {
            foreach (var node in SolveRoot(Reorder(safe, order), buckets))
            {
                roots.Add((node, order));
            }
        }

        // RootCost is recomputed in each comparison; ties keep no guaranteed order, since
        // List.Sort is not stable.
        roots.Sort((x, y) => RootCost(x.Node, target).CompareTo(RootCost(y.Node, target)));

        var variants = new List<List<Placement>>();
        var seenSignatures = new HashSet<string>();
        List<Placement>? fallback = null;
        double bestRootCost = double.NaN;
        foreach (var root in roots)
        {
            var (node, order) = root;
            // Signature ignores aspects, so only the cheapest root of each tree shape is kept,
            // across every ordering tried.
            if (!seenSignatures.Add(Signature(node)))
            {
                continue; // a pricier node for a structure already proposed
            }

            double cost = RootCost(node, target);
            // NaN marks that no root has been kept yet; the first unique root sets the baseline
            // for the cost margin.
            if (double.IsNaN(bestRootCost))
            {
                bestRootCost = cost;
            }
            else if (cost > bestRootCost + GuillotineCostMargin)
            {
                // Roots are sorted by cost, so once one passes the margin every later one does
                // too.
                break;
            }

            var cells = new List<Placement>(n);
            Assign(node, order, 0, 0, target, 1.0, cells);
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                // Assign lays out on a page of width target and height 1, so the aspects fit
                // exactly; dividing X and W by target turns them into 0..1 page fractions.
                cells[i] = new Placement(cell.PhotoIndex, cell.X / target, cell.Y, cell.W / target, cell.H);
            }

            cells.Sort((p, q) => p.PhotoIndex.CompareTo(q.PhotoIndex));
            // The fallback is the cheapest unique design, taken before the presentability test, so
            // it may itself fail the rules.
            fallback ??= cells;
            if (!IsPresentable(cells, safe, target))
            {
                continue;
            }

            variants.Add(cells);
            if (variants.Count >= maxVariants)
            {
                break;
            }
        }

        if (withFallback && variants.Count == 0 && fallback is not null)
        {
            variants.Add(fallback);
        }

        return variants;
    }

    /// <summary>
    /// The design's identity for duplicate elimination: its geometry (each
    /// value rounded to 0.1%), order-insensitive, so the photo-to-slot
    /// pairing does not matter.
    /// </summary>
    public static string GeometrySignature(IReadOnlyList<Placement> cells)
    {
        var parts = new List<string>(cells.Count);
        foreach (var cell in cells)
        {
            parts.Add(
                $"{(int)Math.Round(cell.X * 1000)},{(int)Math.Round(cell.Y * 1000)},"
                + $"{(int)Math.Round(cell.W * 1000)},{(int)Math.Round(cell.H * 1000)}");
        }

        parts.Sort(StringComparer.Ordinal);
        return string.Join("|", parts);
    }

    /// <summary>
    /// The presentability rules over a normalised arrangement: no degenerate
    /// cell, no cell whose crop factor reaches the maximum, and no slice-shaped
    /// cell whose crop factor reaches the slice limit.
    /// </summary>
    private static bool IsPresentable(IReadOnlyList<Placement> cells, IReadOnlyList<double> aspects, double target)
    {
        foreach (var cell in cells)
        {
            if (cell.W <= 0 || cell.H <= 0)
            {
                return false;
            }

            // Cells are page fractions, so multiplying by target gives the real cell aspect.
            double cellAspect = cell.W * target / cell.H;
            double photo = aspects[cell.PhotoIndex];
            double crop = Math.Max(cellAspect / photo, photo / cellAspect);
            if (crop >= MaxCropFactor)
            {
                return false;
            }

            // Slice: a cell at least three times as wide as high, or as high as wide.
            if (cellAspect >= SliceAspect || cellAspect <= 1.0 / SliceAspect)
            {
                if (crop >= SliceCrop)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// How hard the best arrangement must crop to fit: 1.0 is a perfect fit,
    /// larger means cropping. From eight photos on, the best grid's mean
    /// log-distortion is used.
    /// </summary>
    public static double EstimateCropFactor(IReadOnlyList<double> aspects, double targetAspect, bool allowReorder = true)
    {
        int n = aspects.Count;
        if (n <= 0)
        {
            return 1.0;
        }

        double target = SafeTarget(targetAspect);
        double[] safe = SafeAspects(aspects);

        if (n == 1)
        {
            // For one photo the crop is the ratio of the larger aspect to the smaller, always at
            // least 1.
            return Math.Max(safe[0], target) / Math.Min(safe[0], target);
        }

        if (n >= GridThreshold)
        {
            return Math.Exp(BestGrid(safe, target).LnDeviation);
        }

        var buckets = BucketsFor(n);
        double leastCrop = double.MaxValue;
        foreach (int[] order in Orderings(safe, allowReorder))
        {
            foreach (Node node in SolveRoot(Reorder(safe, order), buckets))
            {
                double photoCell = node.Aspect / target;
                // Only the root aspect against the page counts here; per-cell crop inside the
                // design is not included, and the least crop over all roots and orderings is
                // returned.
                double crop = photoCell >= 1.0 ? photoCell : 1.0 / photoCell;
                if (crop < leastCrop)
                {
                    leastCrop = crop;
                }
            }
        }

        return leastCrop == double.MaxValue ? 1.0 : leastCrop;
    }

    private static double SafeTarget(double target) => target > 0 && double.IsFinite(target) ? target : 1.0;

    private static double[] SafeAspects(IReadOnlyList<double> aspects)
    {
        var safe = new double[aspects.Count];
        for (int i = 0; i < aspects.Count; i++)
        {
            double a = aspects[i];
            // Invalid aspects become square and valid ones are clamped to 0.1..10, so later
            // divisions and logs stay finite.
            safe[i] = a > 0 && double.IsFinite(a) ? Math.Clamp(a, 0.1, 10.0) : 1.0;
        }

        return safe;
    }

    /// <summary>
    /// Candidate orderings: identity first, then — where reordering is allowed
    /// and there are more than two photos — ascending aspect and, up to twenty
    /// photos, descending aspect.
    /// </summary>
    private static List<int[]> Orderings(double[] aspects, bool allowReorder)
    {
        int n = aspects.Length;
        var orders = new List<int[]> { Identity(n) };
        if (!allowReorder || n <= 2)
        {
            return orders;
        }

        orders.Add(SortedBy(n, aspects, ascending: true));   // portrait shapes first
        if (n <= 20)
        {
            orders.Add(SortedBy(n, aspects, ascending: false)); // landscape shapes first
        }

        return orders;
    }

    /// <summary>
    /// Bucket count per photo count: finer buckets for few photos, thinning
    /// as the count grows.
    /// </summary>
    private static int BucketsFor(int n) => n switch
    {
        <= 12 => 80,
        <= 18 => 40,
        <= 22 => 26,
        _ => 20,
    };

    private static int[] Identity(int n)
    {
        var order = new int[n];
        for (int i = 0; i < n; i++)
        {
            order[i] = i;
        }

        return order;
    }

    private static int[] SortedBy(int n, double[] aspects, bool ascending)
    {
        var order = Identity(n);
        Array.Sort(order, (x, y) => ascending ? aspects[x].CompareTo(aspects[y]) : aspects[y].CompareTo(aspects[x]));
        return order;
    }

    private static double[] Reorder(double[] aspects, int[] order)
    {
        var reordered = new double[order.Length];
        for (int i = 0; i < order.Length; i++)
        {
            reordered[i] = aspects[order[i]];
        }

        return reordered;
    }

    /// <summary>
    /// Interval decomposition of <paramref name="a"/>: for every contiguous
    /// interval, the cheapest design per aspect bucket, memoised per interval.
    /// </summary>
    private static List<Node> SolveRoot(double[] a, int buckets)
    {
        int n = a.Length;
        // memo[i, j] holds at most one node per bucket for photos i..j; the table is filled by
        // increasing interval length, so both halves of every split already exist.
        var memo = new List<Node>[n, n];

        for (int i = 0; i < n; i++)
        {
            memo[i, i] = new List<Node> { new Node { Aspect = a[i], Leaf = i } };
        }

        for (int len = 2; len <= n; len++)
        {
            for (int i = 0; i + len - 1 < n; i++)
            {
                int j = i + len - 1;
                var best = new Node[buckets];
                // k is the last index of the left half; every split point of the interval is
                // tried, each in both orientations.
                for (int k = i; k < j; k++)
                {
                    foreach (Node l in memo[i, k])
                    {
                        foreach (Node r in memo[k + 1, j])
                        {
                            // true joins the halves side by side, false stacks them.
                            Consider(best, Combine(l, r, true), buckets);
                            Consider(best, Combine(l, r, false), buckets);
                        }
                    }
                }

                var frontier = new List<Node>(buckets);
                foreach (Node node in best)
                {
                    if (node is not null)
                    {
                        frontier.Add(node);
                    }
                }

                memo[i, j] = frontier;
            }
        }

        // The root frontier has one cheapest design per aspect bucket; the callers choose among
        // them by the page aspect.
        return memo[0, n - 1];
    }

    private static Node Combine(Node left, Node right, bool vertical)
    {
        // Side by side the aspects add; stacked the inverse aspects add.
        double aspect = vertical
            ? left.Aspect + right.Aspect
            : 1.0 / (1.0 / left.Aspect + 1.0 / right.Aspect);

        // Fraction is the share of the split axis the left child gets: its width share when side
        // by side, its height share (right aspect over the sum) when stacked; this matches the
        // ratios Assign uses.
        double fraction = vertical
            ? left.Aspect / (left.Aspect + right.Aspect)
            : right.Aspect / (left.Aspect + right.Aspect);

        // Imbalance is the smaller side's share, in 0..0.5. Below 0.22 the split is penalised
        // linearly; at 0.1 the penalty added is (0.22 - 0.1) * 4 = 0.48.
        double imbalance = Math.Min(fraction, 1.0 - fraction);
        double penalty = left.Penalty + right.Penalty + (imbalance < 0.22 ? (0.22 - imbalance) * 4.0 : 0.0);

        // A smallest cell below the floor share (scaled by the leaf count) is penalised.
        int leaves = left.Leaves + right.Leaves;
        // The smallest leaf under this split as a share of the whole split, since each child's
        // MinArea is relative to that child.
        double worstChild = Math.Min(fraction * left.MinArea, (1.0 - fraction) * right.MinArea);
        // The floor falls with the leaf count: with 4 leaves the smallest cell must cover 0.095 of
        // this split to escape the penalty.
        double minArea = MinCellFloor / leaves;
        if (worstChild < minArea)
        {
            // The shortfall is capped at 8 and the divisor floored at 1e-6, so the penalty never
            // exceeds 9 * 7 = 63 and a zero area cannot divide by zero.
            double shortfall = Math.Min(minArea / Math.Max(worstChild, 1e-6), 8.0);
            penalty += MinCellWeight * (shortfall - 1.0);
        }

        return new Node
        {
            Aspect = aspect,
            Penalty = penalty,
            Vertical = vertical,
            A = left,
            B = right,
            Leaves = leaves,
            MinArea = worstChild,
        };
    }

    private static void Consider(Node[] best, Node candidate, int buckets)
    {
        int index = BucketOf(candidate.Aspect, buckets);
        if (best[index] is null || candidate.Penalty < best[index].Penalty)
        {
            best[index] = candidate;
        }
    }

    /// <summary>
    /// Buckets are uniform in log space across [LnMin, LnMax].
    /// </summary>
    private static int BucketOf(double aspect, int buckets)
    {
        // Clamping first keeps Math.Log finite; aspects outside e^±2.6 (about 0.074..13.5) all
        // collapse into the end buckets.
        double clamped = Math.Clamp(aspect, 0.02, 60.0);
        // Each bucket spans (LnMax - LnMin) / (buckets - 1) in log space; with 80 buckets that is
        // 5.2 / 79, about 0.066, so aspects within roughly 7% of each other share a bucket and
        // only the cheaper survives.
        return Math.Clamp((int)Math.Round((Math.Log(clamped) - LnMin) / (LnMax - LnMin) * (buckets - 1)), 0, buckets - 1);
    }

    /// <summary>
    /// Log distance is symmetric, so being twice too wide costs as much as twice too tall: ln 2 *
    /// 100, about 69, plus the structural penalties.
    /// </summary>
    private static double RootCost(Node node, double target) => Math.Abs(Math.Log(node.Aspect / target)) * 100 + node.Penalty;

    /// <summary>
    /// Assign rectangles: each internal node splits along its axis in proportion to its children's cell aspects, so cells fill the page.
    /// </summary>
    private static void Assign(Node node, int[] order, double x, double y, double w, double h, List<Placement> outList)
    {
        if (node.Leaf >= 0)
        {
            outList.Add(new Placement(order[node.Leaf], x, y, w, h));
            return;
        }

        if (node.Vertical)
        {
            // Cells share the full height, so widths are proportional to aspects: with child
            // aspects 1.5 and 0.5 the left takes 0.75 of w, keeping each child's cell exactly at
            // its node aspect.
            double leftWidth = w * node.A!.Aspect / (node.A.Aspect + node.B!.Aspect);
            Assign(node.A, order, x, y, leftWidth, h, outList);
            Assign(node.B!, order, x + leftWidth, y, w - leftWidth, h, outList);
        }
        else
        {
            // Stacked cells share the width, so heights are proportional to inverse aspects; h * B
            // / (A + B) equals h * (1/A) / (1/A + 1/B). With aspects 2 and 1 the top takes a third
            // of h.
            double topHeight = h * node.B!.Aspect / (node.A!.Aspect + node.B.Aspect);
            Assign(node.A, order, x, y, w, topHeight, outList);
            Assign(node.B!, order, x, y + topHeight, w, h - topHeight, outList);
        }
    }

    /// <summary>
    /// A design's structure alone: each leaf maps to "L" and each internal
    /// node to H(left,right) or V(left,right), order sensitive.
    /// </summary>
    private static string Signature(Node node)
    {
        if (node.Leaf >= 0)
        {
            return "L";
        }

        return (node.Vertical ? "V(" : "H(") + Signature(node.A!) + "," + Signature(node.B!) + ")";
    }

    /// <summary>
    /// Best balanced full grid: the lowest-score balanced row distribution
    /// over all row counts.
    /// </summary>
    private static (List<Placement> Cells, double LnDeviation) BestGrid(double[] aspects, double target)
    {
        int n = aspects.Length;

        List<Placement>? best = null;
        double bestLn = 0;
        double bestScore = double.MaxValue;
        for (int rows = 1; rows <= n; rows++)
        {
            // Only pattern 0 and row layouts are scored here, so the estimate can differ from the
            // best variant GridVariants would offer.
            var (cells, lnDeviation, score) = BuildGrid(RowCounts(rows, n, pattern: 0), aspects, target);
            if (score < bestScore)
            {
                bestScore = score;
                bestLn = lnDeviation;
                best = cells;
            }
        }

        return (best ?? new List<Placement> { new Placement(0, 0, 0, 1, 1) }, bestLn);
    }

    /// <summary>
    /// Distinct, presentable grids: every row count times each row
    /// distribution, laid out in rows and in columns, best score first.
    /// When none is presentable, the best-scoring grid is returned.
    /// </summary>
    private static List<List<Placement>> GridVariants(double[] aspects, double target, int maxVariants, bool preserveOrder = false)
    {
        int n = aspects.Length;
        var candidates = new List<(double Score, List<Placement> Cells)>(n);
        var seenGeometry = new HashSet<string>();
        for (int rows = 1; rows <= n; rows++)
        {
            for (int pattern = 0; pattern < ExtraRowPatternCount; pattern++)
            {
                int[] counts = RowCounts(rows, n, pattern);
                for (int order = 0; order < 2; order++)
                {
                    var (cells, _, score) = BuildGrid(counts, aspects, target, preserveOrder, columns: order == 1);
                    if (seenGeometry.Add(GeometrySignature(cells)))
                    {
                        candidates.Add((score, cells));
                    }
                }
            }
        }

        candidates.Sort((x, y) => x.Score.CompareTo(y.Score));
        var variants = new List<List<Placement>>();
        List<Placement>? fallback = null;
        foreach (var (_, cells) in candidates)
        {
            fallback ??= cells;
            if (IsPresentable(cells, aspects, target))
            {
                variants.Add(cells);
                if (variants.Count >= maxVariants)
                {
                    break;
                }
            }
        }

        if (variants.Count == 0 && fallback is not null)
        {
            variants.Add(fallback);
        }

        return variants;
    }

    /// <summary>
    /// Row counts split as evenly as possible; the leftover photos go to the
    /// first rows (pattern 0), the last rows (pattern 1) or the middle rows
    /// (pattern 2).
    /// </summary>
    private static int[] RowCounts(int rows, int n, int pattern)
    {
        rows = Math.Clamp(rows, 1, n);
        // For 10 photos in 3 rows: 3 per row with 1 left over; pattern 0 gives 4,3,3, pattern 1
        // gives 3,3,4 and pattern 2 gives 3,4,3.
        int rowCount = n / rows, extra = n % rows;
        int longStart = pattern switch
        {
            1 => rows - extra,
            2 => (rows - extra) / 2,
            _ => 0,
        };
        var counts = new int[rows];
        for (int r = 0; r < rows; r++)
        {
            counts[r] = rowCount + (r >= longStart && r < longStart + extra ? 1 : 0);
        }

        return counts;
    }

    /// <summary>
    /// Grid packing over rows (or columns), each row's cells sharing the row
    /// equally; returns the cells, the mean log-distortion and the score, which
    /// adds a small penalty for uneven rows.
    /// </summary>
    private static (List<Placement> Cells, double LnDeviation, double Score) BuildGrid(
        int[] counts, double[] aspects, double target, bool preserveOrder = false, bool columns = false)
    {
        int n = aspects.Length;
        int rows = counts.Length, extra = n % rows;
        // Rows share the page height equally whatever their counts, so only the cells' widths vary
        // from row to row.
        double rowHeight = 1.0 / rows;

        var slots = new List<(double X, double Y, double W, double H, double CellAspect)>(n);
        double boxY = 0;
        for (int r = 0; r < rows; r++)
        {
            int countInRow = counts[r];
            if (countInRow <= 0)
            {
                continue;
            }

            double width = 1.0 / countInRow;
            double boxX = 0;
            for (int j = 0; j < countInRow; j++)
            {
                (double cellX, double cellY, double cellW, double cellH) = columns
                    ? (boxY, boxX, rowHeight, width)
                    : (boxX, boxY, width, rowHeight);
                slots.Add((cellX, cellY, cellW, cellH, cellW * target / cellH));
                boxX += width;
            }

            boxY += rowHeight;
        }

        // preserveOrder places the photos in the caller's order; column
        // packings then sort their slots top-down, then left-to-right.
        if (columns && preserveOrder)
        {
            slots.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
        }

        var cells = new List<Placement>(n);
        double ln = 0;
        if (preserveOrder)
        {
            for (int i = 0; i < n; i++)
            {
                var slot = slots[i];
                cells.Add(new Placement(i, slot.X, slot.Y, slot.W, slot.H));
                double distortion = Math.Max(slot.CellAspect / aspects[i], aspects[i] / slot.CellAspect);
                ln += Math.Log(distortion);
            }
        }
        else
        {
            var descending = Enumerable.Range(0, n).ToArray();
            Array.Sort(descending, (p, q) => aspects[q].CompareTo(aspects[p]));
            var bySlotWidth = Enumerable.Range(0, slots.Count).ToArray();
            // The widest photos pair with the widest slots in rank order; this pairing minimises
            // total log distortion.
            Array.Sort(bySlotWidth, (p, q) => slots[q].CellAspect.CompareTo(slots[p].CellAspect));
            for (int i = 0; i < n; i++)
            {
                int photo = descending[i];
                var slot = slots[bySlotWidth[i]];
                cells.Add(new Placement(photo, slot.X, slot.Y, slot.W, slot.H));
                double distortion = Math.Max(slot.CellAspect / aspects[photo], aspects[photo] / slot.CellAspect);
                ln += Math.Log(distortion);
            }
        }

        cells.Sort((p, q) => p.PhotoIndex.CompareTo(q.PhotoIndex));

        double estimate = ln / n;
        // Uneven rows cost 0.04 times the share of rows that get an extra photo, so an even grid
        // wins near-ties.
        double score = estimate + 0.04 * extra / rows;
        return (cells, estimate, score);
    }
}
