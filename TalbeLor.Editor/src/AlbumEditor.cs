using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Core.Texts;

namespace TalbeLor.Editor;

/// <summary>
/// The collage editor core: the live project plus the editing commands the screens call.
/// Headless: no UI types.
/// </summary>
public sealed class AlbumEditor
{
    public UndoHistory History { get; } = new();

    public AlbumEditor(AlbumProject project, List<LayoutDefinition> layouts,
        TemplatePreferences? preferences = null)
    {
        Project = project;
        Layouts = layouts;
        Preferences = preferences ?? new TemplatePreferences();
    }

    public AlbumProject Project { get; private set; }
    public List<LayoutDefinition> Layouts { get; }
    public TemplatePreferences Preferences { get; }
    public LayoutFilter Filter { get; set; }

    /// <summary>The palette of a collage, used to paint the background of an Auto-built collage.</summary>
    public Func<Spread, IReadOnlyList<Rgb>>? CollagePalette { get; set; }

    /// <summary>The measured width of rendered text. The app wires the real glyph advances; without
    /// it the editor assumes a width proportional to the characters.</summary>
    public Func<TextItem, double> TextWidthMm { get; set; } = t =>
        Math.Max(1, t.Text?.Length ?? 1) * Math.Max(1, t.FontSizePt * t.Scale) * 0.5 * 25.4 / 72.0;

    /// <summary>The measured height of rendered text; the fallback is one line of its size.</summary>
    public Func<TextItem, double> TextHeightMm { get; set; } = t =>
        Math.Max(1, t.FontSizePt * t.Scale) * 1.2 * 25.4 / 72.0;

    /// <summary>The smallest a grown frame may be, so it can never shrink to nothing.</summary>
    public const double MinFrameMm = 10;

    /// <summary>
    /// The gap Auto applies between frames: the app default, so a fresh spread reads as a
    /// collage the moment the shuffle lands rather than waiting for the user to find the gap
    /// slider.
    /// </summary>
    public const double AutoAlbumGapPt = 12;

    /// <summary>The smallest an element may be, on either axis.</summary>
    public const double MinElementMm = 2.0;

    /// <summary>The share of photos that must carry a date before "Arrange by time" runs.</summary>
    private const double ChronologyMinDatedFraction = 0.5;

    /// <summary>
    /// Read through Project on every use, so after an undo or redo replaces the project this points
    /// at the restored album's settings.
    /// </summary>
    private AlbumSettings Album => Project.Album;

    /// <summary>Mirror (flip horizontally) — toggles <see cref="Spread.Mirrored"/>, flipping every
    /// piece's rotation, its texts and elements, and (on a freeform spread) its positions in one
    /// step so the whole arrangement reflects left–right while the slot layout behind it stays put.
    /// Undoable.</summary>
    public EditResult ToggleMirror(Spread spread)
    {
        // The snapshot is taken before any flag or position changes, so undo returns the spread
        // exactly as it was.
        Record();
        double w = Album.SpreadWidthMm;
        spread.Mirrored = !spread.Mirrored;
        // Rotations are flipped for every spread, template-placed or freeform. Only the positions
        // further down depend on IsFreeform.
        SpreadMirror.FlipRotations(spread.Items);
        // Texts are reflected using their measured width, so a text's far edge lands where its
        // near edge was. The width function the app wires in therefore changes where mirrored text
        // sits.
        SpreadMirror.FlipTexts(spread.Texts, w, TextWidthMm);
        SpreadMirror.FlipElements(spread.Elements, w);
        if (spread.IsFreeform)
            SpreadMirror.FlipPositions(spread.Items, w);
        // A template-placed spread gets its box rectangles from the slots again, now read through
        // the toggled flag. A freeform spread returns early inside this call.
        ComputeNonFreeformGeometry(spread);
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, Project.Spreads.IndexOf(spread));
    }

    /// <summary>Flip (mirror top-to-bottom) — toggles <see cref="Spread.FlippedVertically"/>,
    /// reflecting every piece's rotation, text and element placement, and (on a freeform spread)
    /// its positions, across the page's height. Orthogonal to <see cref="ToggleMirror"/>: both can
    /// be on at once. Undoable.</summary>
    public EditResult ToggleFlip(Spread spread)
    {
        // Recorded first, like ToggleMirror, so the vertical flip is one undo step.
        Record();
        double pageH = Album.PageHeightMm;
        spread.FlippedVertically = !spread.FlippedVertically;
        SpreadMirror.FlipRotations(spread.Items);
        // Texts reflect across the page height using their measured height, so the bottom edge
        // ends up where the top edge was.
        SpreadMirror.FlipTextsVertical(spread.Texts, pageH, TextHeightMm);
        SpreadMirror.FlipElementsVertical(spread.Elements, pageH);
        if (spread.IsFreeform)
            SpreadMirror.FlipPositionsVertical(spread.Items, pageH);
        ComputeNonFreeformGeometry(spread);
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, Project.Spreads.IndexOf(spread));
    }

    /// <summary>The framing options the AI layouts walk: bare edge to edge (the book-layout look
    /// the album opens with), a small margin with the standard gap, and the margin with no gap at
    /// all.</summary>
    private static (double Inset, double GapPt)[] FramingOptions(double marginMm)
    {
        // The order matters: the per-spread rotation counter indexes this array modulo 3, so
        // reordering it changes which framing a given tap lands on. When the margin is 0, all
        // three entries share inset 0 and therefore share one cache entry below, while still using
        // different gaps.
        return new (double Inset, double GapPt)[]
        {
            (0, 0), // bare edge to edge
            (marginMm, AutoAlbumGapPt), // margin, standard gap
            (marginMm, 0), // margin, no gap
        };
    }

    /// <summary>
    /// Apply AI layouts ("smart fit") to the focused collage.
    ///
    /// The engine pass keeps a ranked pool of near-best variants for each framing option, and
    /// repeated taps on one collage walk that pool in order: a different arrangement each time.
    ///
    /// Applied as an editable free-form collage, never a fixed grid — fully editable afterwards.
    /// Rejected when every variant reproduces what the spread already shows. Undoable.
    /// </summary>
    public EditResult AiLayouts(Spread spread)
    {
        // The album's own safe margin and contact gap: the variants below are graded against
        // them, and the result is applied with the same numbers it was graded with.
        List<string> photoIds = spread.Items.Where(b => b.PhotoId != null).Select(b => b.PhotoId!).ToList();
        // Empty frames are ignored. A spread with no photos at all has nothing to compose and
        // records no undo step.
        if (photoIds.Count == 0)
        {
            return EditResult.NoChange;
        }

        int spreadIndex = Project.Spreads.IndexOf(spread);
        // A negative safe margin is treated as zero, so the inset can never enlarge the area past
        // the page.
        double margin = Math.Max(0, Album.SafeMarginMm);
        List<double> aspects = photoIds.Select(AspectOfPhoto).ToList();

        (double Inset, double GapPt)[] framingOptions = FramingOptions(margin);

        // Composing a pool is the expensive part, and repeated taps or the same inset twice must
        // not redo it; the cache holds the best few placements for each distinct inset.
        Dictionary<double, List<List<CollageComposer.Placement>>> variantCache = new();

        // A persistent per-spread counter, so the rotation keeps walking the pool from one tap to
        // the next. A spread seen for the first time starts at its own position in the album, so
        // neighbouring collages do not open on the same layout.
        int rotation = _aiVariantRotation.TryGetValue(spread.Id, out int stored) ? stored : spreadIndex;

        // The loop is bounded at 3 framings × 12 pool depth = 36 attempts. Each attempt advances
        // the rotation by one, so a full cycle visits every framing and every pool index pairing
        // at least once before giving up.
        for (int attempt = 0; attempt < framingOptions.Length * AiLayoutVariantPool; attempt++)
        {
            (double inset, double gapPt) = framingOptions[rotation % framingOptions.Length];
            if (!variantCache.TryGetValue(inset, out List<List<CollageComposer.Placement>>? variants))
            {
                // The area is floored at MinFrameMm on each axis, so a margin wider than half the
                // page still yields a positive aspect instead of dividing by zero or going
                // negative.
                double areaWidth = Math.Max(MinFrameMm, Album.SpreadWidthMm - 2 * inset);
                double areaHeight = Math.Max(MinFrameMm, Album.PageHeightMm - 2 * inset);
                // Variants that do not place every photo are dropped. Applying one would silently
                // lose photos from the collage.
                variants = CollageComposer.ComposeVariants(
                    aspects, areaWidth / areaHeight, false, AiLayoutVariantPool)
                    .Where(x => x.Count == photoIds.Count).ToList();
                // The list is cached even when empty, so a framing with no usable variant is not
                // composed again on later attempts in this tap. The cache lives only for this
                // call.
                variantCache[inset] = variants;
            }

            if (variants.Count > 0)
            {
                // A variant whose framed placements reproduce what the spread already displays is
                // skipped, so a repeated tap walks the pool rather than reapplying the same layout.
                List<CollageComposer.Placement> placements = variants[rotation % variants.Count];
                // Only a variant that changes the frames by more than 1.5 mm somewhere is applied.
                // Otherwise the loop moves on to the next rotation.
                if (!FramedPlacementsMatchCurrent(spread, placements, inset, gapPt))
                {
                    // The variant was graded with this framing's gap, so the spread takes that gap
                    // rather than keeping its own.
                    _aiVariantRotation[spread.Id] = rotation + 1;
                    // Recorded only once a differing variant has been found, so a tap that ends in
                    // NoChange leaves no empty undo step.
                    Record();
                    // Once AI-composed, the spread is no longer treated as a mockup page, so later
                    // photo drops lay it out again instead of filling frames.
                    spread.FromMockup = false;
                    spread.GapPt = gapPt;
                    ApplyFreeformPlacements(spread, photoIds, placements, inset);
                    return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, spreadIndex);
                }
            }

            rotation++;
        }

        // Every framing and pool entry reproduced the current frames, or none placed all photos,
        // so the spread is left as it was.
        return EditResult.NoChange;
    }

    /// <summary>
    /// "Redesign album" — <see cref="AiLayouts"/>, applied to every collage in the album, as one
    /// undo unit. Empty spreads are left alone: there is nothing in them to compose.
    ///
    /// The layouts already chosen are threaded through the composer as a history, so the album
    /// does not settle into a repeat.
    ///
    /// Undoable as one step.
    /// </summary>
    public EditResult RedesignAlbum()
    {
        // Only spreads holding at least one photo take part. Their album order sets the order in
        // which the history accumulates.
        List<Spread> spreads = Project.Spreads
            .Where(s => s.Items.Any(b => b.PhotoId != null))
            .ToList();
        if (spreads.Count == 0)
        {
            return new EditResult(EditOutcome.NothingPlaced, 0, 0, 0, 0, 0, 0, -1);
        }

        // One snapshot covers every spread below, so a single undo reverts the whole redesign.
        Record();
        List<string> history = [];
        foreach (Spread spread in spreads)
        {
            // The index is taken from the full spread list, not the filtered one, so a first-seen
            // spread starts its rotation at its album position just as in AiLayouts.
            RedesignOneSpread(spread, Project.Spreads.IndexOf(spread), history);
        }

        return EditResult.Done;
    }

    /// <summary>One collage of the redesign: the same gesture as <see cref="AiLayouts"/>, with
    /// the history threaded through the composer and the chosen layout recorded against it.</summary>
    private void RedesignOneSpread(Spread spread, int spreadIndex, List<string> history)
    {
        // Photo ids are kept in frame order. Placement.PhotoIndex refers back into this list.
        List<string> photoIds = spread.Items
            .Where(b => b.PhotoId != null).Select(b => b.PhotoId!).ToList();

        double margin = Math.Max(0, Album.SafeMarginMm);
        List<double> aspects = photoIds.Select(AspectOfPhoto).ToList();

        // The same three framing options as an ordinary AI tap walks. A redesign is the one
        // gesture where the collages disagreeing about their framing is the point: it is why every
        // collage of an album can stop reading as a copy of the one before it.
        (double Inset, double GapPt)[] framingOptions = FramingOptions(margin);
        // This shares the rotation counter with AiLayouts, so a redesign also advances where the
        // next single tap starts.
        int rotation = _aiVariantRotation.TryGetValue(spread.Id, out int stored) ? stored : spreadIndex;
        (double inset, double gapPt) = framingOptions[rotation % framingOptions.Length];
        // The counter advances even when this spread ends up unchanged, so each redesign moves
        // every collage on to its next framing.
        _aiVariantRotation[spread.Id] = rotation + 1;
        double areaWidth = Math.Max(MinFrameMm, Album.SpreadWidthMm - 2 * inset);
        double areaHeight = Math.Max(MinFrameMm, Album.PageHeightMm - 2 * inset);

        var (placements, signature) = CollageComposer.ComposeAvoidingRepeats(
            aspects, areaWidth / areaHeight, history);
        // When the composer cannot place every photo, the spread is left untouched and no
        // signature is added to the history.
        if (placements.Count != photoIds.Count) return; // the composer refuses rather than losing a photo

        // Where the chosen composition reproduces what the spread already shows, compose again
        // with that layout added to the history, and take the retry when it differs.
        if (FramedPlacementsMatchCurrent(spread, placements, inset, gapPt))
        {
            // The retry avoids both the shared history and the layout that just reproduced the
            // spread. The shared history itself is not changed by the retry.
            var avoidBoth = new List<string>(history) { signature };
            var (retryPlacements, retrySignature) = CollageComposer.ComposeAvoidingRepeats(
                aspects, areaWidth / areaHeight, avoidBoth);
            // The retry is taken only when it both places every photo and differs. Otherwise the
            // first composition is applied, even though it matches what is shown.
            if (retryPlacements.Count == photoIds.Count
                && !FramedPlacementsMatchCurrent(spread, retryPlacements, inset, gapPt))
            {
                placements = retryPlacements;
                signature = retrySignature;
            }
        }

        // Whichever layout was applied is recorded, so later spreads in the same redesign steer
        // away from it.
        history.Add(signature);
        spread.FromMockup = false;
        // The spread takes the framing's gap before the placements are laid out, because
        // ApplyFreeformPlacements reads spread.GapPt for the spacing.
        spread.GapPt = gapPt;
        ApplyFreeformPlacements(spread, photoIds, placements, inset);
    }

    /// <summary>True when a would-be framed composition reproduces the frames the spread already
    /// shows — each placement compared, within 1.5 mm, with the filled frame of its photo.</summary>
    private bool FramedPlacementsMatchCurrent(Spread spread, IReadOnlyList<CollageComposer.Placement> placements, double insetMm, double gapPt)
    {
        double areaWidth = Math.Max(MinFrameMm, Album.SpreadWidthMm - 2 * insetMm);
        double areaHeight = Math.Max(MinFrameMm, Album.PageHeightMm - 2 * insetMm);
        // Points are converted to millimetres at 25.4 / 72. A 12 pt gap is about 4.23 mm, split as
        // about 2.12 mm on each side of a frame.
        double framedGapMm = Math.Max(0, gapPt) * 25.4 / 72.0;
        double halfGapMm = framedGapMm / 2;

        // The comparison uses only filled frames, in frame order. This matches the photoIds list
        // the placements were composed from, so PhotoIndex picks the same box.
        List<PhotoBox> filled = spread.Items.Where(b => b.PhotoId != null).ToList();
        // A different count of filled frames can never be a reproduction, so the composition
        // counts as different.
        if (filled.Count != placements.Count)
        {
            return false;
        }

        foreach (var p in placements)
        {
            PhotoBox box = filled[p.PhotoIndex];
            // This is the same formula ApplyFreeformPlacements uses. For example, with inset 10
            // mm, a 280 mm wide area and p.X = 0.5, x = 10 + 140 + 2.12 ≈ 152.1 mm at a 12 pt gap.
            // The two places must stay in step, or every variant will look different.
            double x = insetMm + p.X * areaWidth + halfGapMm;
            double y = insetMm + p.Y * areaHeight + halfGapMm;
            // The size is floored at MinFrameMm here as when applying, so a sliver placement
            // compares equal to the 10 mm frame it would actually become.
            double width = Math.Max(MinFrameMm, p.W * areaWidth - framedGapMm);
            double height = Math.Max(MinFrameMm, p.H * areaHeight - framedGapMm);

            // A single coordinate off by more than 1.5 mm is enough to count the composition as
            // new.
            if (Math.Abs(box.XMm - x) > 1.5 || Math.Abs(box.YMm - y) > 1.5
                || Math.Abs(box.WidthMm - width) > 1.5 || Math.Abs(box.HeightMm - height) > 1.5)
            {
                return false;
            }
        }

        return true;
    }

    private readonly Dictionary<string, int> _aiVariantRotation = new();

    /// <summary>One AI tap walks the ranked pool this deep before concluding there is nothing
    /// genuinely different left to apply.</summary>
    private const int AiLayoutVariantPool = 12;

    /// <summary>
    /// "Arrange by time" — re-distributes every photo already on the album's
    /// collages back across them by time instead, grouping along the same detected time-phases
    /// (<see cref="ChronologyPlanner"/>) but allocating the album's *existing*
    /// collage count rather than treating each detected phase as its own collage. No new
    /// collages are added. Undoable, like every other collage edit.
    /// </summary>
    public EditResult ArrangeChronologically()
    {
        // Only collages holding photos are re-filled. Empty collages keep their place and stay
        // empty.
        var spreads = Project.Spreads.Where(s => s.Items.Any(p => p.PhotoId != null)).ToList();
        if (spreads.Count == 0)
        {
            return new EditResult(EditOutcome.NothingPlaced, 0, 0, 0, 0, 0, 0, -1);
        }

        var photoIds = new List<string>();
        var seen = new HashSet<string>();
        // Each photo id is kept once, at its first appearance in album order, so a photo shown on
        // two collages is arranged only once.
        foreach (var box in spreads.SelectMany(s => s.Items))
        {
            if (box.PhotoId is { } id && seen.Add(id))
            {
                photoIds.Add(id);
            }
        }

        // A photo counts as dated only when it is in the library and has a DateTaken. Ids missing
        // from the library count against the threshold.
        int datedCount = photoIds.Count(id => FindPhoto(id)?.DateTaken != null);
        // At least half the photos must be dated. For example, 10 photos need 5 dated. An album
        // with no photos also ends here.
        if (photoIds.Count == 0 || datedCount < photoIds.Count * ChronologyMinDatedFraction)
        {
            return new EditResult(EditOutcome.NotEnoughDates, photoIds.Count, datedCount, 0, 0, 0, 0, -1);
        }

        DateTime? lastValid = null;
        var withDate = new List<(string Id, DateTime Date)>(photoIds.Count);
        for (int i = 0; i < photoIds.Count; i++)
        {
            if (FindPhoto(photoIds[i])?.DateTaken is { } date)
            {
                lastValid = date;
            }
            // An undated photo borrows the date of the last dated photo before it in album order,
            // so it stays beside its neighbours when sorted. Undated photos before any dated one
            // get DateTime.MinValue plus their index in ticks. This keeps them first, in album
            // order.
            withDate.Add((photoIds[i], lastValid ?? DateTime.MinValue.AddTicks(i)));
        }

        // OrderBy is a stable sort, so photos sharing a borrowed date keep their album order.
        var sorted = withDate.OrderBy(x => x.Date).ToList();
        // At most 6 phases are asked for, and never more than there are collages to hold them.
        var phaseResult = ChronologyPlanner.DetectPhases(sorted.Select(x => x.Date).ToList(), Math.Min(ChronologyPlanner.DefaultMaxPhases, spreads.Count));
        // A single phase means no time break was found, so there is nothing to arrange by.
        if (phaseResult.PhaseCount <= 1)
        {
            return new EditResult(EditOutcome.NoPauses, 0, 0, 0, 0, 0, 0, -1);
        }

        // One bucket per phase. PhaseOfPhoto is indexed in the sorted order, so photos within a
        // phase stay chronological.
        var phases = Enumerable.Range(0, phaseResult.PhaseCount).Select(_ => new List<string>()).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            phases[phaseResult.PhaseOfPhoto[i]].Add(sorted[i].Id);
        }

        // The existing collage count is shared across phases by weight, so larger phases receive
        // more collages.
        var allocation = AutoAlbumPlanner.AllocateWeighted(phases.Select(p => p.Count).ToList(), spreads.Count);
        var buckets = new List<List<string>>();
        for (int phaseIndex = 0; phaseIndex < phases.Count; phaseIndex++)
        {
            // A phase that received no collage, or has no photos, produces no bucket. The count
            // check below catches the case where that drops photos.
            if (allocation[phaseIndex] <= 0 || phases[phaseIndex].Count == 0)
            {
                continue;
            }

            int cursor = 0;
            // Each phase's photos are cut into consecutive runs, one per collage allocated to that
            // phase, so each collage holds a contiguous stretch of time.
            foreach (int size in AutoAlbumPlanner.Allocate(phases[phaseIndex].Count, allocation[phaseIndex]))
            {
                buckets.Add(phases[phaseIndex].GetRange(cursor, size));
                cursor += size;
            }
        }

        // The arrangement is refused unless there is exactly one bucket per collage and every
        // photo is placed. This holds before Record, so a refusal leaves no undo step.
        if (buckets.Count != spreads.Count || buckets.Sum(b => b.Count) != photoIds.Count)
        {
            return new EditResult(EditOutcome.GroupingMismatch, 0, 0, 0, 0, 0, 0, -1);
        }

        Record();
        var arrangeHistory = new List<string>();
        for (int i = 0; i < spreads.Count; i++)
        {
            // A shared history across the loop keeps consecutive collages from repeating a layout.
            ApplyAutoCollage(spreads[i], buckets[i], layoutHistory: arrangeHistory);
        }

        return EditResult.Done;
    }

    /// <summary>
    /// Apply a confirmed <see cref="AutoBuildPlan"/> — import a folder, then this — as
    /// one undoable step: <see cref="AutoAlbumPlanner.Allocate"/> splits the photos into the
    /// planned number of collages, each laid out via <see cref="ApplyAutoCollage"/>.
    /// <paramref name="onlyPhotoIds"/> limits the run to those photos; without it every photo
    /// in the library is used. The previous collages are replaced by the built ones.
    /// </summary>
    public EditResult BuildAutoAlbum(AutoBuildPlan plan, IReadOnlyList<string>? onlyPhotoIds = null)
    {
        IReadOnlyList<string> ids = onlyPhotoIds
            ?? Project.Photos.Select(p => p.Id).ToList();
        // Ids not in the library are dropped, so a stale selection cannot create frames pointing
        // at nothing.
        List<string> photoIds = ids.Where(id => FindPhoto(id) is not null).ToList();
        if (photoIds.Count == 0)
        {
            return new EditResult(EditOutcome.NothingPlaced, 0, 0, 0, 0, 0, 0, -1);
        }

        // The snapshot is taken before the spreads are cleared, so undo brings back the previous
        // collages.
        Record();

        // The photo count is split into plan.CollageCount runs. The cursor below slices photoIds
        // in that order.
        List<int> collageSizes = AutoAlbumPlanner.Allocate(photoIds.Count, plan.CollageCount);
        double collageGapPt = plan.Gap ? AutoAlbumGapPt : 0;

        // Everything that was there is replaced. New ids are issued against the emptied list, so
        // they restart from spread_001.
        Project.Spreads.Clear();

        List<string> layoutHistory = new();
        int cursor = 0;
        foreach (int size in collageSizes)
        {
            List<string> collagePhotos = photoIds.Skip(cursor).Take(size).ToList();
            cursor += size;

            var collage = new Spread
            {
                Id = NextSpreadId(),
                Index = Project.Spreads.Count + 1,
                GapPt = collageGapPt,
            };
            Project.Spreads.Add(collage);

            // KeepAspect off asks for equal grid cells instead of a composition. The history is
            // shared across collages to avoid repeats.
            ApplyAutoCollage(collage, collagePhotos, !plan.KeepAspect, layoutHistory);
            // The background is painted after the layout, because the palette callback is handed
            // the finished spread.
            ApplyAutoBackground(collage, plan);
        }

        // When the allocation yields no collages, the album still keeps one empty freeform collage
        // to tap.
        if (Project.Spreads.Count == 0)
        {
            Project.Spreads.Add(new Spread { Id = NextSpreadId(), Index = 1, IsFreeform = true });
        }

        RenumberSpreads();

        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>Paint a built Auto collage's background per the assistant's choice — one colour, or
    /// the first colours of the collage's palette (<see cref="CollagePalette"/>). Without a palette
    /// the background is left as it is.</summary>
    private void ApplyAutoBackground(Spread spread, AutoBuildPlan plan)
    {
        // Formats two upper-case hex digits per channel. For example, (255, 128, 0) gives #FF8000.
        static string Hex(Rgb c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // The palette callback is consulted only for the palette backgrounds, and only when one is
        // wired.
        IReadOnlyList<Rgb>? palette = plan.Background is AutoBackground.Dominant or AutoBackground.DominantGradient
            ? CollagePalette?.Invoke(spread) : null;
        PageFill? fill = plan.Background switch
        {
            AutoBackground.Fixed => new PageFill { Kind = "solid", Color1 = plan.BackgroundColor },
            _ when palette is { Count: > 0 } =>
                plan.Background == AutoBackground.DominantGradient && palette.Count > 1
                    ? new PageFill { Kind = "gradient", Color1 = Hex(palette[0]), Color2 = Hex(palette[1]), Angle = 90 }
                    : new PageFill { Kind = "solid", Color1 = Hex(palette[0]) },
            _ => null,
        };

        // With no fill, which includes a palette request with no palette, the spread's existing
        // background stays.
        if (fill is not null)
        {
            spread.Background = new SpreadBackground { Whole = fill };
        }
    }

    /// <summary>The photos a collage shows, in frame order — the grouping the chronology planner
    /// works from. Photos missing from the library are left out.</summary>
    public List<string> TimelinePhotos(Spread spread) =>
        spread.Items.Where(b => b.PhotoId is { } id && FindPhoto(id) is not null)
            .Select(b => b.PhotoId!).ToList();

    /// <summary>The album's collages as timeline groups, one per collage, built from each
    /// collage's <see cref="TimelinePhotos"/>.</summary>
    public List<TimelineCollage> TimelineFromAlbum() =>
        TimelineGroups.From(Project.Spreads.Select(TimelinePhotos));

    /// <summary>
    /// Applies a reviewed group reading: re-lays collages whose photos changed, leaves untouched
    /// those whose photos are the same, and creates a collage for each group without a source.
    /// <paramref name="focusGroup"/> keeps the focus where the user left it. Undoable.
    ///
    /// Refuses — returning the result without changing anything — when a group would need more
    /// frames than the perceivability limits allow.
    /// </summary>
    public EditResult ApplyTimelineGroups(List<TimelineCollage> result, int focusGroup)
    {
        var old = Project.Spreads.ToList();
        // A result that lists every collage in its own place with the same photos changes nothing,
        // so it returns NoChange without recording.
        if (result.Count == old.Count && result.Select((g, i) =>
                g.Source == i && g.Photos.SequenceEqual(TimelinePhotos(old[i]))).All(x => x))
        {
            return EditResult.NoChange;
        }

        foreach (var g in result)
        {
            // Only groups that gain photos on an existing collage are checked. Groups that shrink
            // or stay the same size can never exceed a limit.
            if (g.Source is not { } i || g.Photos.Count <= TimelinePhotos(old[i]).Count)
            {
                continue;
            }

            // Refusing here, before Record, means a group over the limit leaves the album and the
            // undo history untouched.
            if (CheckCapacity(old[i], g.Photos.Count) is { } refusal)
            {
                // The refusal carries a one-based collage number so the screen can name the
                // collage.
                return refusal with { CollageNumber = i + 1 };
            }
        }

        Record();

        var fitted = new List<Spread>(result.Count);
        foreach (var g in result)
        {
            Spread spread;
            bool regroup;
            if (g.Source is { } i)
            {
                spread = old[i];
                // An existing collage is laid out again only when its photo sequence changed,
                // including order. Otherwise its hand edits survive.
                regroup = !g.Photos.SequenceEqual(TimelinePhotos(spread));
            }
            else
            {
                // A group without a source gets a fresh collage. It joins the list at once so the
                // next fresh id skips it; the Clear below then sets the final order.
                spread = new Spread { Id = NextSpreadId(), LayoutId = Layouts.FirstOrDefault()?.Id ?? string.Empty };
                Project.Spreads.Add(spread);
                regroup = true;
            }

            fitted.Add(spread);
            // A group with no photos keeps whatever frames its collage had. Only non-empty groups
            // are laid out.
            if (regroup && g.Photos.Count > 0)
            {
                ApplyAutoCollage(spread, g.Photos.ToList(), layoutHistory: null);
            }
        }

        // The album order becomes the result's order, and collages not referenced by any group are
        // dropped.
        Project.Spreads.Clear();
        Project.Spreads.AddRange(fitted);
        RenumberSpreads();

        // The focus is clamped into the new range, and falls to 0 when the album is empty.
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0,
            Math.Clamp(focusGroup, 0, Math.Max(0, Project.Spreads.Count - 1)));
    }

    /// <summary>The collage at a collage number in album order, or null when out of range.</summary>
    public Spread? SpreadNumber(int collageNumber) =>
        collageNumber >= 1 && collageNumber <= Project.Spreads.Count ? Project.Spreads[collageNumber - 1] : null;

    // --- Undo / redo ---------------------------------------------------

    /// <summary>Record the project as it stands, before an edit changes it.</summary>
    public void Record() => History.Push(Project);

    /// <summary>
    /// Undo and Redo hand back a different project object. The Replace call below re-points the
    /// editor at it.
    /// </summary>
    public bool Undo() => Replace(History.Undo(Project));

    public bool Redo() => Replace(History.Redo(Project));

    /// <summary>Re-point the editor at another project — used when an undo/redo step swaps the
    /// album wholesale — and tell every screen showing the old one to rebuild.</summary>
    private bool Replace(AlbumProject? restored)
    {
        if (restored is null)
        {
            return false;
        }

        // Everything derived from the old project, including the Album shortcut, now reads from
        // the restored one.
        Project = restored;
        // Raised only after Project points at the restored album, so handlers rebuilding from
        // Project see the new state.
        ProjectReplaced?.Invoke();
        return true;
    }

    /// <summary>Raised when an undo or redo stands the album up as a different object, so the
    /// screens can rebuild instead of silently editing a project nothing shows any more.</summary>
    public event Action? ProjectReplaced;

    // --- Photos --------------------------------------------------------

    public PhotoAsset? FindPhoto(string? id) => id is null ? null : Project.Photos.FirstOrDefault(p => p.Id == id);

    public double AspectOfPhoto(string id)
    {
        PhotoAsset? p = FindPhoto(id);
        // A missing photo, or one with a non-positive dimension, counts as square, so callers
        // always get a positive, finite aspect.
        return p is null || p.WidthPx <= 0 || p.HeightPx <= 0 ? 1.0 : (double)p.WidthPx / p.HeightPx;
    }

    /// <summary>The orientation class of an optional photo, from its recorded orientation; a
    /// missing photo or one with no portrait/landscape orientation counts as square.</summary>
    private static SlotShape PhotoOrientation(PhotoAsset? photo)
    {
        return photo?.Orientation switch
        {
            "portrait" => SlotShape.Portrait,
            "landscape" => SlotShape.Landscape,
            _ => SlotShape.Square,
        };
    }

    /// <summary>The orientation class of a box, as it would show it — the shape the box was drawn
    /// at, not the photo pasted into it.</summary>
    private static SlotShape MatchBoxShape(PhotoBox box) =>
        OrientationClassifier.MatchBox(box.WidthMm, box.HeightMm);

    /// <summary>
    /// Drop a collage's arrangement — mirror/flip and its items — leaving the layout reference and
    /// auto-grid count as they are.
    /// </summary>
    public static void ClearArrangement(Spread spread)
    {
        spread.Mirrored = false;
        spread.FlippedVertically = false;
        spread.Items.Clear();
    }

    /// <summary>Reconcile a spread's frames with its chosen template's slot count:
    /// grow by appending new empty frames, or truncate to the first N, so switching
    /// templates never throws.</summary>
    public static void ReconcileSpreadItems(Spread spread, int slotCount)
    {
        // New frames are numbered after the current count. For example, a spread with 2 frames
        // grown to 4 gains box_003 and box_004.
        while (spread.Items.Count < slotCount)
        {
            spread.Items.Add(new PhotoBox { Id = $"box_{spread.Items.Count + 1:000}" });
        }

        // Truncation keeps the first N frames and drops the rest along with their photos.
        if (spread.Items.Count > slotCount)
        {
            spread.Items.RemoveRange(slotCount, spread.Items.Count - slotCount);
        }
    }

    // --- Template geometry ----------------------------------------------

    /// <summary>
    /// The slot <b>data</b> for a spread: the AutoGrid "N equal squares" generator when the spread
    /// carries <see cref="Spread.AutoGridCount"/>, otherwise the slots of the layout whose id is
    /// <see cref="Spread.LayoutId"/>; null when there is no such layout.
    /// </summary>
    public IReadOnlyList<LayoutSlot>? SlotsForSpread(Spread spread)
    {
        // A grid count takes precedence over LayoutId, which is why callers setting a template
        // clear AutoGridCount first.
        if (spread.AutoGridCount is { } cells)
        {
            return AutoGridLayout.Generate(cells);
        }

        return Layouts.FirstOrDefault(l => l.Id == spread.LayoutId)?.Slots;
    }

    public void ComputeNonFreeformGeometry(Spread spread)
    {
        // A freeform spread, or one with no resolvable slots, keeps its authored box positions.
        if (spread.IsFreeform || SlotsForSpread(spread) is not { Count: > 0 } slots)
        {
            return;
        }

        // The frame count is made to match the slots before indexing, so Items[i] below always
        // exists.
        ReconcileSpreadItems(spread, slots.Count);

        for (int i = 0; i < slots.Count; i++)
        {
            // Slots are authored left-right, top-down; Mirrored and FlippedVertically
            // independently select which way to read them. Either bool unflipped reads exactly
            // as the slot says.
            FrameRect place = TemplateGeometry.Place(slots[i], Album.SpreadWidthMm, Album.PageHeightMm, spread.GapPt);
            // Mirroring is applied before the vertical flip. The two reflect independent axes, so
            // either order gives the same rectangle.
            if (spread.Mirrored)
            {
                place = SpreadMirror.Flip(place, Album.SpreadWidthMm);
            }

            if (spread.FlippedVertically)
            {
                place = SpreadMirror.FlipVertical(place, Album.PageHeightMm);
            }

            PhotoBox box = spread.Items[i];
            box.XMm = place.X;
            box.YMm = place.Y;
            box.WidthMm = place.Width;
            box.HeightMm = place.Height;
        }
    }

    /// <summary>
    /// Re-derive every non-freeform spread's box placement from its layout and gap; free-form
    /// spreads are already authored directly and have nothing to re-derive.
    /// </summary>
    public void ComputeAllGeometry()
    {
        foreach (Spread spread in Project.Spreads)
        {
            // A spread whose template is gone is settled first, so it keeps the frames it has.
            RepairMissingLayout(spread);
            ComputeNonFreeformGeometry(spread);
        }
    }

    /// <summary>
    /// Bake a non-freeform spread's current derived geometry (written by
    /// <see cref="ComputeNonFreeformGeometry"/>) into explicit, freely-editable per-box
    /// coordinates, dropping the layout reference — so a template-placed
    /// (<see cref="ApplyLayoutToSpread"/>) arrangement can then be freely
    /// dragged/resized/rotated/styled/reordered/added-to/deleted like a manually
    /// free-formed one. <see cref="Spread.GapPt"/> is kept. The mirror and flip flags are
    /// cleared after the geometry that honours them has been written, so the spread stays
    /// exactly as it stood.
    /// </summary>
    public void BakeToFreeform(Spread spread)
    {
        // Geometry is written while the flags and layout id are still in effect, so the baked
        // boxes match exactly what was shown.
        ComputeNonFreeformGeometry(spread);
        spread.IsFreeform = true;
        // Freeform plus an empty LayoutId means ComputeNonFreeformGeometry will never move these
        // boxes again.
        spread.LayoutId = string.Empty;
        // The flags are cleared because their effect is now baked into the positions. Leaving them
        // set would mirror the spread a second time.
        spread.Mirrored = false;
        spread.FlippedVertically = false;
    }

    /// <summary>
    /// Settle a spread whose template has gone — the user deleted it, or the album was opened
    /// without it — into the explicit arrangement its frames were left with. Does nothing when no
    /// layouts are loaded, for a freeform spread, one that still has its template, or one carrying
    /// its own grid count. Returns whether it acted.
    /// </summary>
    public bool RepairMissingLayout(Spread spread)
    {
        // With no layouts loaded at all, every template-placed spread would look orphaned. It is
        // left alone rather than baked.
        if (Layouts.Count == 0 || spread.IsFreeform || spread.AutoGridCount is not null
            || SlotsForSpread(spread) is { Count: > 0 })
        {
            return false;
        }

        BakeToFreeform(spread);
        return true;
    }

    /// <summary>
    /// Auto-import photos into a collage: the spread renders as a Freeform collage
    /// composed by <see cref="CollageComposer"/> for the album's safe area from the photos'
    /// natural aspects. Photos keep their own aspect. With <paramref name="uniformGrid"/>, or
    /// when the composition cannot place every photo, the spread falls back to an auto grid.
    /// <see cref="SpreadBackground"/> is untouched here.
    /// </summary>
    public void ApplyAutoCollage(Spread spread, IReadOnlyList<string> photoIds, bool uniformGrid = false, List<string>? layoutHistory = null)
    {
        // Any re-layout through here stops the spread being treated as a mockup page.
        spread.FromMockup = false;
        int count = photoIds.Count;
        if (count == 0)
        {
            // No photos means no frames: the spread is emptied, and its layout reference and grid
            // count stay as they were.
            ClearArrangement(spread);
            return;
        }

        if (uniformGrid)
        {
            // The caller asked for equal cells rather than a composition.
            AutoGrid(spread, photoIds);
            return;
        }

        // The composition fills the safe area. A negative margin counts as zero and each axis is
        // floored at MinFrameMm.
        double margin = Math.Max(0, Album.SafeMarginMm);
        double areaWidth = Math.Max(MinFrameMm, Album.SpreadWidthMm - 2 * margin);
        double areaHeight = Math.Max(MinFrameMm, Album.PageHeightMm - 2 * margin);
        var aspects = photoIds.Select(AspectOfPhoto).ToList();

        // A caller with a layout history threads it through so repeats are avoided; every other
        // caller goes through the plain path.
        List<CollageComposer.Placement> placements;
        string? signature = null;
        if (layoutHistory is null)
        {
            placements = CollageComposer.Compose(aspects, areaWidth / areaHeight, false);
        }
        else
        {
            (placements, signature) = CollageComposer.ComposeAvoidingRepeats(
                aspects, areaWidth / areaHeight, layoutHistory);
        }

        // A composition that drops a photo is never applied. Equal grid cells hold every photo
        // instead.
        if (placements.Count != count)
        {
            AutoGrid(spread, photoIds);
            return;
        }

        // The history gains the signature only after the composition is known to be used.
        if (signature is not null) layoutHistory!.Add(signature);

        // The plain path places the composition in its natural-fit area within the safe area;
        // with a history, the composition fills the whole safe area.
        FrameRect naturalFit =
            layoutHistory is null
                ? NaturalFit.Area(placements, aspects, areaWidth, areaHeight)
                : new FrameRect(0, 0, areaWidth, areaHeight);
        // The gap is halved on each side of every frame, so two neighbours end up one full gap
        // apart. A 12 pt gap is about 4.23 mm.
        double gapMm = Math.Max(0, spread.GapPt) * 25.4 / 72.0;
        double halfGapMm = gapMm / 2;

        // These three flags are cleared together so no later geometry pass overrides the positions
        // written below.
        spread.IsFreeform = true;
        spread.AutoGridCount = null;
        spread.LayoutId = string.Empty;
        // Clearing also resets mirror and flip. The freshly composed boxes are written unmirrored.
        ClearArrangement(spread);

        for (int i = 0; i < placements.Count; i++)
        {
            var p = placements[i];
            spread.Items.Add(new PhotoBox
            {
                Id = $"box_{i + 1:000}",
                PhotoId = photoIds[p.PhotoIndex],
                Crop = new CropSettings(),
                XMm = margin + naturalFit.X + p.X * naturalFit.Width + halfGapMm,
                YMm = margin + naturalFit.Y + p.Y * naturalFit.Height + halfGapMm,
                WidthMm = Math.Max(MinFrameMm, p.W * naturalFit.Width - gapMm),
                HeightMm = Math.Max(MinFrameMm, p.H * naturalFit.Height - gapMm),
            });
        }
    }

    private void AutoGrid(Spread spread, IReadOnlyList<string> photoIds)
    {
        // An auto grid is template-like: positions come from the grid generator, not from the
        // boxes.
        spread.IsFreeform = false;
        spread.LayoutId = string.Empty;
        spread.AutoGridCount = photoIds.Count;
        ClearArrangement(spread);

        for (int i = 0; i < photoIds.Count; i++)
        {
            spread.Items.Add(new PhotoBox
            {
                Id = $"box_{i + 1:000}",
                PhotoId = photoIds[i],
                Crop = new CropSettings(),
            });
        }

        // The frame rectangles are derived straight away, so the boxes have sizes as soon as
        // AutoGrid returns.
        ComputeNonFreeformGeometry(spread);
    }

    /// <summary>
    /// Lay composed placements onto a spread as free-form boxes: each placement's fractions are
    /// scaled into the page area inside <paramref name="insetMm"/>, less the spread's gap, and the
    /// spread becomes <see cref="Spread.IsFreeform"/> with no layout or grid reference.
    /// </summary>
    public void ApplyFreeformPlacements(Spread spread, IReadOnlyList<string> photoIds, IReadOnlyList<CollageComposer.Placement> placements, double insetMm)
    {
        // The same formulas appear in FramedPlacementsMatchCurrent. Both must change together, or
        // repeated AI taps will stop recognising the layout they just applied.
        double inset = Math.Max(0, insetMm);
        double areaWidth = Math.Max(MinFrameMm, Album.SpreadWidthMm - 2 * inset);
        double areaHeight = Math.Max(MinFrameMm, Album.PageHeightMm - 2 * inset);
        // The gap comes from the spread, so callers set GapPt before calling this.
        double gapMm = Math.Max(0, spread.GapPt) * 25.4 / 72.0;
        double halfGapMm = gapMm / 2;

        spread.IsFreeform = true;
        spread.AutoGridCount = null;
        spread.LayoutId = string.Empty;
        ClearArrangement(spread);

        for (int i = 0; i < placements.Count; i++)
        {
            CollageComposer.Placement p = placements[i];
            spread.Items.Add(new PhotoBox
            {
                Id = $"box_{i + 1:000}",
                PhotoId = photoIds[p.PhotoIndex],
                Crop = new CropSettings(),
                XMm = inset + p.X * areaWidth + halfGapMm,
                YMm = inset + p.Y * areaHeight + halfGapMm,
                WidthMm = Math.Max(MinFrameMm, p.W * areaWidth - gapMm),
                HeightMm = Math.Max(MinFrameMm, p.H * areaHeight - gapMm),
            });
        }
    }

    public string NextSpreadId()
    {
        int max = 0;
        foreach (Spread s in Project.Spreads)
        {
            // Only ids of the form "spread_" plus a number are counted. Others are ignored, so the
            // next id is one past the highest such number. For example, spread_007 leads to
            // spread_008.
            if (s.Id.StartsWith("spread_", StringComparison.Ordinal) &&
                int.TryParse(s.Id.AsSpan(7), out int n))
            {
                max = Math.Max(max, n);
            }
        }

        return $"spread_{max + 1:000}";
    }

    public void RenumberSpreads()
    {
        for (int i = 0; i < Project.Spreads.Count; i++)
        {
            Project.Spreads[i].Index = i + 1;
        }
    }

    public int AddEmptyCollage(int after)
    {
        Record();
        // Inserts right after the given collage, clamped into range. An "after" of -1 inserts at
        // the front.
        int at = Math.Clamp(after + 1, 0, Project.Spreads.Count);
        Project.Spreads.Insert(at, new Spread { Id = NextSpreadId(), IsFreeform = true });
        RenumberSpreads();
        return at;
    }

    public int DuplicateCollage(int index)
    {
        if (index < 0 || index >= Project.Spreads.Count)
        {
            return index;
        }

        Record();
        // The copy gets a new id but its position comes from the renumbering below.
        Spread copy = Project.Spreads[index].Clone();
        copy.Id = NextSpreadId();
        Project.Spreads.Insert(index + 1, copy);
        RenumberSpreads();
        return index + 1;
    }

    public EditResult DeleteCollage(int index)
    {
        if (index < 0 || index >= Project.Spreads.Count)
        {
            return EditResult.NoChange;
        }

        // Deleting the album's only collage empties it rather than removing it outright
        // (the last collage always stays, still tappable to add photos). If it was
        // already empty there is nothing to do — say so instead of pushing undo.
        if (Project.Spreads.Count == 1)
        {
            Spread only = Project.Spreads[0];
            // The only collage is already empty when it has no frames and no texts. Elements and
            // background are not checked here.
            if (only.Items.Count == 0 && only.Texts.Count == 0)
            {
                return new EditResult(EditOutcome.AlreadyEmpty, 0, 0, 0, 0, 0, 0, 0);
            }

            Record();
            only.Items.Clear();
            only.Texts.Clear();
            only.Elements.Clear();
            only.Background = new SpreadBackground();
            only.IsFreeform = true;
            only.Mirrored = false;
            only.FlippedVertically = false;
            only.AutoGridCount = null;
            only.LayoutId = string.Empty;
            only.FromMockup = false;
            return new EditResult(EditOutcome.Emptied, 0, 0, 0, 0, 0, 0, 0);
        }

        Record();
        Project.Spreads.RemoveAt(index);
        RenumberSpreads();
        // The focus moves to the collage now at the deleted position, or to the new last one when
        // the last was deleted.
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, Math.Min(index, Project.Spreads.Count - 1));
    }

    /// <summary>Move a collage to another position — the strip's drag-reorder. Returns where it
    /// landed; renumbers.</summary>
    public int MoveCollage(int from, int to)
    {
        if (from < 0 || from >= Project.Spreads.Count)
        {
            return from;
        }

        // The target is clamped to an existing position. A drop past the end moves the collage to
        // last.
        to = Math.Clamp(to, 0, Project.Spreads.Count - 1);
        if (to == from)
        {
            return from;
        }

        Record();
        Spread moved = Project.Spreads[from];
        Project.Spreads.RemoveAt(from);
        Project.Spreads.Insert(to, moved);
        RenumberSpreads();
        return to;
    }

    /// <summary>
    /// Stand a collage up right after photos are dropped onto the gap before a position
    /// (<paramref name="at"/> = collages before it; <c>Project.Spreads.Count</c> = after all).
    /// The spread arrives laid out with <see cref="ApplyAutoCollage"/>, the same build an imported
    /// collage gets, and with a cap of 25 photos.
    /// </summary>
    public EditResult InsertCollageWithPhotos(int at, IReadOnlyList<string> ids)
    {
        // Repeats and ids missing from the library are dropped before the limit is checked, so
        // only photos that will land count toward 25.
        List<string> kept = ids.Distinct().Where(id => FindPhoto(id) is not null).ToList();
        // The refusal comes before Record, so an oversized drop leaves no collage and no undo
        // step.
        if (kept.Count > 25)
        {
            return new EditResult(EditOutcome.TooManyPhotos, kept.Count, 25, 0, 0, 0, 0, -1);
        }

        Record();
        at = Math.Clamp(at, 0, Project.Spreads.Count);
        // The new collage starts on the first loaded layout. With photos it is then laid out by
        // ApplyAutoCollage, and without them it keeps that layout reference.
        Spread spread = new Spread { Id = NextSpreadId(), LayoutId = Layouts.FirstOrDefault()?.Id ?? string.Empty };
        Project.Spreads.Insert(at, spread);
        RenumberSpreads();
        if (kept.Count > 0)
        {
            ApplyAutoCollage(spread, kept, layoutHistory: null);
        }

        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, at);
    }

    // --- Perceivability limits: the hard cap can NEVER be bypassed -----

    private readonly HashSet<string> _crowdingAllowed = [];

    /// <summary>Whether <paramref name="wouldBe"/> photos can sit on one collage right now. There
    /// is no way to go past 100; past 25 needs the explicit consent <see cref="AllowCrowding"/>
    /// records. Null = allowed; otherwise a result for the caller to hand straight back.</summary>
    public EditResult? CheckCapacity(Spread spread, int wouldBe)
    {
        // The 100 limit applies whether or not crowding was allowed.
        if (wouldBe > 100)
        {
            return new EditResult(EditOutcome.TooManyPhotos, wouldBe, 100,
                0, 0, 0, 0, -1);
        }

        // Between 26 and 100 photos, the answer depends on consent recorded for this spread id.
        // Consent is held in memory only and is not part of the project.
        if (wouldBe > 25 && !_crowdingAllowed.Contains(spread.Id))
        {
            return new EditResult(EditOutcome.NeedsCrowdingConsent, wouldBe, 25,
                0, 0, 0, 0, -1);
        }

        return null;
    }

    /// <summary>Allow photos past the ceiling, up to the hard cap, on this collage for as long as
    /// the editor lives.</summary>
    public void AllowCrowding(Spread spread) => _crowdingAllowed.Add(spread.Id);

    public bool IsCrowdingAllowed(Spread spread) => _crowdingAllowed.Contains(spread.Id);

    private int CollageNumber(Spread spread) => Project.Spreads.IndexOf(spread) + 1;

    // --- Capture & save as reusable template --------------------------------

    /// <summary>
    /// Capture the frames currently on a collage as context-free slots in fractions of the spread:
    /// the single source shaping this arrangement into a reusable template
    /// (<see cref="CaptureDesign"/>, <see cref="SaveAsTemplate"/>). A non-freeform spread's
    /// geometry is derived first. Each box's full look (rounded corners, border, shadow, filter,
    /// opacity, rotation, photo-follows, may-leave-page, fade, photo mask) travels with its slot.
    /// Boxes without a size are skipped.
    /// </summary>
    public List<LayoutSlot> CaptureSlots(Spread spread)
    {
        // A template-placed spread's boxes are refreshed first, so the capture reflects the
        // current slots, gap and flags.
        if (!spread.IsFreeform)
        {
            ComputeNonFreeformGeometry(spread);
        }

        // Boxes with no width or height are skipped, so the slot count can be lower than the frame
        // count.
        return spread.Items
            .Where(b => b.WidthMm > 0 && b.HeightMm > 0)
            .Select(b =>
            {
                (double x, double y, double w, double h) = TemplateGeometry.Capture(
                    FrameRect.Of(b), Album.SpreadWidthMm, Album.PageHeightMm, spread.GapPt);
                return new LayoutSlot
                {
                    X = x,
                    Y = y,
                    W = w,
                    H = h,
                    Styled = true,
                    CornerRadiusTLPt = b.CornerRadiusTLPt,
                    CornerRadiusTRPt = b.CornerRadiusTRPt,
                    CornerRadiusBRPt = b.CornerRadiusBRPt,
                    CornerRadiusBLPt = b.CornerRadiusBLPt,
                    BorderPt = b.BorderPt,
                    BorderColor = b.BorderColor,
                    ShadowEnabled = b.ShadowEnabled,
                    ShadowAngle = b.ShadowAngle,
                    ShadowDistancePt = b.ShadowDistancePt,
                    ShadowBlurPt = b.ShadowBlurPt,
                    ShadowColor = b.ShadowColor,
                    ShadowOpacity = b.ShadowOpacity,
                    GrayscaleAmount = b.GrayscaleAmount,
                    Contrast = b.Contrast,
                    Opacity = b.Opacity,
                    RotationDeg = b.RotationDeg,
                    FrameRotationDeg = b.FrameRotationDeg,
                    PhotoFollowsFrame = b.PhotoFollowsFrame,
                    MayLeavePage = b.MayLeavePage,
                    FadeEnabled = b.FadeEnabled,
                    FadeX1 = b.FadeX1,
                    FadeY1 = b.FadeY1,
                    FadeX2 = b.FadeX2,
                    FadeY2 = b.FadeY2,
                    FadeStartOpacity = b.FadeStartOpacity,
                    FadeEndOpacity = b.FadeEndOpacity,
                    MaskShape = b.MaskShape,
                    MaskImagePath = b.MaskImagePath,
                    MaskRotationDeg = b.MaskRotationDeg,
                    MaskInverse = b.MaskInverse,
                    MaskOffsetX = b.MaskOffsetX,
                    MaskOffsetY = b.MaskOffsetY,
                };
            })
            .ToList();
    }

    /// <summary>
    /// Capture a collage's arrangement as a <i>design</i> — the <see cref="CaptureSlots"/> slots
    /// plus its page background, text boxes and figures. Figure geometry is stored in fractions of
    /// the spread; texts keep their millimetres together with the spread size they were authored
    /// at.
    /// </summary>
    public LayoutDefinition CaptureDesign(Spread spread)
    {
        // A placeholder id. The caller is expected to assign the real one before listing the
        // design.
        LayoutDefinition design = new()
        {
            Id = "art_pending",
            Kind = LayoutKind.Freeform,
            GapPt = spread.GapPt,
            AuthoredAspect = PageAspectFit.PageAspect(Album.SpreadWidthMm, Album.PageHeightMm),
            AuthoredSpreadWidthMm = Album.SpreadWidthMm,
            AuthoredPageHeightMm = Album.PageHeightMm,
            Background = spread.Background?.Clone(),
            Texts = spread.Texts.Select(t => t.Clone()).ToList(),
            Elements = spread.Elements.Select(el => new LayoutElement
            {
                Path = el.Path,
                Shape = el.Shape,
                FillColor = el.FillColor,
                FillOpacity = el.FillOpacity,
                StrokePt = el.StrokePt,
                StrokeColor = el.StrokeColor,
                CornerRadiusMm = el.CornerRadiusMm,
                X = el.XMm / Math.Max(1.0, Album.SpreadWidthMm),
                Y = el.YMm / Math.Max(1.0, Album.PageHeightMm),
                W = el.WidthMm / Math.Max(1.0, Album.SpreadWidthMm),
                H = el.HeightMm / Math.Max(1.0, Album.PageHeightMm),
                RotationDeg = el.RotationDeg,
                Opacity = el.Opacity,
            }).ToList(),
            Slots = CaptureSlots(spread),
        };

        // A page fill that came from the library carries only a photo id that belongs to this
        // one project, so the file's path travels with the design.
        foreach (PageFill? fill in new[] { design.Background?.Whole, design.Background?.Left, design.Background?.Right })
        {
            // A path already set is kept. Only an id-only library fill gains the path of its
            // photo.
            if (fill is not null && string.IsNullOrWhiteSpace(fill.PhotoPath)
                && FindPhoto(fill.PhotoId) is { } photo)
            {
                fill.PhotoPath = photo.Path;
            }
        }

        return design;
    }

    /// <summary>
    /// Save a collage's current arrangement as a named, reusable template —
    /// apply it anywhere via the layout picker (<see cref="ApplyLayout"/>) or the
    /// header bar's live cycle (<see cref="CycleLayout"/>). Returns the created layout, or
    /// null when there is nothing arranged to save.
    /// </summary>
    public LayoutDefinition? SaveAsTemplate(Spread spread, string name, string category)
    {
        // An empty capture means there are no sized frames, so nothing is saved and the layout
        // list is unchanged.
        List<LayoutSlot> slots = CaptureSlots(spread);
        if (slots.Count == 0)
        {
            return null;
        }

        var template = new LayoutDefinition
        {
            Id = NextUserTemplateId(name),
            Name = name,
            Kind = LayoutKind.User,
            Category = category,
            GapPt = spread.GapPt,
            AuthoredAspect = PageAspectFit.PageAspect(Album.SpreadWidthMm, Album.PageHeightMm),
            Slots = slots,
        };
        // The template is listed even when the spread does not adopt it below. Adding it records
        // no undo step.
        Layouts.Add(template);

        // A template-placed spread adopts the new template straight away — unless it is freeform
        // or an auto grid, or the slot count no longer matches its boxes.
        if (!spread.IsFreeform && spread.AutoGridCount is null && slots.Count == spread.Items.Count)
        {
            Record();
            spread.LayoutId = template.Id;
            // Mirror and flip are cleared because the captured slots already hold the mirrored
            // positions. Keeping the flags would mirror them again.
            spread.Mirrored = false;
            spread.FlippedVertically = false;
        }

        return template;
    }

    private string NextUserTemplateId(string name)
    {
        // Anything that is not a letter or digit becomes an underscore, and edge underscores are
        // then trimmed. For example, "My Trip!" becomes my_trip.
        string slug = new(name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        slug = slug.Trim('_');
        if (slug.Length == 0)
        {
            slug = "template";
        }

        string id = "user_" + slug;
        int n = 2;
        // Ids are compared without case, matching ReplaceLayout. Clashes take _2, _3 and so on:
        // user_my_trip, then user_my_trip_2.
        while (Layouts.Any(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            id = $"user_{slug}_{n}";
            n++;
        }

        return id;
    }

    /// <summary>Drop a template: every spread using it keeps its — already computed — boxes
    /// (<see cref="BakeToFreeform"/>), and the layout leaves the list.</summary>
    public void ForgetTemplate(string layoutId)
    {
        // Only spreads actually placed with this template are baked. Freeform and grid spreads
        // that merely carry the id are left as they are.
        foreach (Spread collage in Project.Spreads
                     .Where(s => !s.IsFreeform && s.AutoGridCount is null && s.LayoutId == layoutId)
                     .ToList())
        {
            // Baking keeps the frames as they stand now, so removing the layout afterwards changes
            // nothing on screen.
            BakeToFreeform(collage);
        }

        Layouts.RemoveAll(l => l.Id == layoutId);
    }

    /// <summary>Replace the layout with the same id (compared without case), or add it.</summary>
    public void ReplaceLayout(LayoutDefinition layout)
    {
        // Removing by a case-insensitive id means a layout differing only in case is replaced, not
        // duplicated.
        Layouts.RemoveAll(l => string.Equals(l.Id, layout.Id, StringComparison.OrdinalIgnoreCase));
        Layouts.Add(layout);
    }

    /// <summary>
    /// Place a design on a collage as a mockup page: one frame per design slot, optionally filled
    /// with the collage's own photos in order, styled and positioned by the design, then baked to
    /// free-form boxes. Undoable.
    /// </summary>
    public EditResult PlaceDesign(Spread spread, LayoutDefinition design, bool keepPhotos)
    {
        // A design with no slots, or a spread that is not in this album, is refused without
        // recording.
        if (design.Slots.Count == 0 || !Project.Spreads.Contains(spread))
        {
            return EditResult.NoChange;
        }

        Record();
        // Photos are kept in frame order, without repeats and only from the library, up to one per
        // design slot. Any beyond that are dropped from the spread.
        List<string> kept = keepPhotos
            ? TimelinePhotos(spread).Distinct().Take(design.Slots.Count).ToList()
            : new List<string>();
        // The frames are rebuilt from scratch, so old frame styling does not leak into the design.
        spread.Items.Clear();
        for (int i = 0; i < design.Slots.Count; i++)
        {
            spread.Items.Add(new PhotoBox
            {
                Id = $"box_{i + 1:000}",
                PhotoId = i < kept.Count ? kept[i] : null,
                Crop = new CropSettings(),
            });
        }

        // The geometry is derived through the layout list, so the design is listed while it is
        // applied.
        bool borrowed = !Layouts.Contains(design);
        // The design is listed only for the duration of the apply, and only when it was not listed
        // already.
        if (borrowed)
        {
            Layouts.Add(design);
        }

        // The finally block removes a borrowed design even if applying throws, so the layout list
        // never keeps it.
        try
        {
            ApplyLayoutToSpread(spread, design);
            BakeToFreeform(spread);
        }
        finally
        {
            if (borrowed)
            {
                Layouts.Remove(design);
            }
        }

        // Set after ApplyLayoutToSpread, which clears this flag. Later drops then fill frames
        // rather than re-laying the page.
        spread.FromMockup = true;
        return new EditResult(EditOutcome.Done, 0, 0, FreeFrames(spread).Count, CollageNumber(spread),
            spread.Items.Count, 0, Project.Spreads.IndexOf(spread));
    }

    /// <summary>Replace the album's collages with the pages of an album design, all frames empty.
    /// Undoable.</summary>
    public EditResult ApplyAlbumDesign(AlbumDesign mockup)
    {
        if (mockup.Spreads.Count == 0)
        {
            return EditResult.NoChange;
        }

        Record();
        LayOutMockup(mockup);
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>Replace the album's collages with the pages of an album design and fill their
    /// frames with the given photos, page by page. Undoable.</summary>
    public EditResult BuildFromMockup(AlbumDesign mockup, IReadOnlyList<string> photoIds)
    {
        if (mockup.Spreads.Count == 0)
        {
            return EditResult.NoChange;
        }

        Record();
        LayOutMockup(mockup);
        // Only library photos are used, without repeats. They are dealt out page by page in the
        // order given.
        Queue<string> pending = new(photoIds.Where(id => FindPhoto(id) is not null).Distinct());
        foreach (Spread spread in Project.Spreads)
        {
            Queue<string> batch = new();
            // Each page takes exactly as many photos as it has empty frames. Photos still pending
            // after the last page are not placed.
            int empty = spread.Items.Count(b => b.PhotoId == null);
            while (batch.Count < empty && pending.Count > 0)
            {
                batch.Enqueue(pending.Dequeue());
            }

            FillEmptySlots(spread, batch);
        }

        // The result reports the free frames left across the whole album after filling.
        return new EditResult(EditOutcome.Done, 0, 0, Project.Spreads.Sum(s => FreeFrames(s).Count), 0, 0, 0, 0);
    }

    /// <summary>The number of frames across every page of an album design.</summary>
    public static int FrameCount(AlbumDesign mockup) => mockup.Spreads.Sum(page => page.Slots.Count);

    private void LayOutMockup(AlbumDesign mockup)
    {
        Project.Spreads.Clear();
        for (int i = 0; i < mockup.Spreads.Count; i++)
        {
            LayoutDefinition page = mockup.Spreads[i];
            // The caller's design page objects are modified in place: each gets a unique throwaway
            // id and the Freeform kind.
            page.Id = $"mockup_{Guid.NewGuid():N}";
            page.Kind = LayoutKind.Freeform;
            // A page without its own authored size inherits the album design's, so its texts scale
            // correctly.
            if (page.AuthoredSpreadWidthMm <= 0 || page.AuthoredPageHeightMm <= 0)
            {
                page.AuthoredSpreadWidthMm = mockup.AuthoredSpreadWidthMm;
                page.AuthoredPageHeightMm = mockup.AuthoredPageHeightMm;
            }

            if (page.Fonts.Count == 0)
            {
                page.Fonts = mockup.Fonts;
            }

            // Ids can be numbered from the loop index, because the album was cleared above.
            Spread spread = new() { Id = $"spread_{i + 1:000}", Index = i + 1, GapPt = page.GapPt };
            // The page is listed only while it is applied, so its slots can be looked up.
            Layouts.Add(page);
            try
            {
                ApplyLayoutToSpread(spread, page);
                BakeToFreeform(spread);
            }
            finally
            {
                Layouts.Remove(page);
            }

            spread.FromMockup = true;
            Project.Spreads.Add(spread);
        }

        RenumberSpreads();
    }

    /// <summary>Add photos to a collage: a mockup page takes them into its free frames; any other
    /// collage is laid out again with them. Undoable.</summary>
    public EditResult AddPhotos(Spread spread, IReadOnlyList<string> ids)
    {
        // A mockup page is never re-laid. Photos only go into its free frames.
        if (spread.FromMockup)
        {
            return PlaceIntoMockup(spread, ids, null, false);
        }

        List<string> photoIds = spread.Items.Where(b => b.PhotoId != null).Select(b => b.PhotoId!).ToList();
        int added = 0;
        foreach (string id in ids)
        {
            // Photos already on the collage or missing from the library are skipped, so a repeated
            // drop adds nothing.
            if (!photoIds.Contains(id) && FindPhoto(id) is not null)
            {
                photoIds.Add(id);
                added++;
            }
        }

        // Nothing new means no undo step and no re-layout, so hand edits are kept.
        if (added == 0 || photoIds.Count == 0)
        {
            return EditResult.NoChange;
        }

        // The limit is checked against the collage after the addition, and before recording.
        if (CheckCapacity(spread, photoIds.Count) is { } refusal)
        {
            return refusal;
        }

        Record();
        ApplyAutoCollage(spread, photoIds, layoutHistory: null);
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, Project.Spreads.IndexOf(spread));
    }

    /// <summary>Drop photos onto a frame. Several photos, or one onto a filled frame away from its
    /// replace pill, are added to the collage; a single photo on the replace pill or onto an empty
    /// frame goes into that frame.</summary>
    public EditResult DropOnFrame(Spread spread, PhotoBox box, IReadOnlyList<string> ids, bool onReplacePill)
    {
        if (spread.FromMockup)
        {
            // Replacing is allowed only when the frame's current photo still exists. Otherwise the
            // frame counts as free anyway.
            bool replace = onReplacePill && box.PhotoId != null && FindPhoto(box.PhotoId) is not null;
            return PlaceIntoMockup(spread, ids, box, replace);
        }

        if (ids.Count > 1)
        {
            return AddPhotos(spread, ids);
        }

        // A frame whose photo has left the library counts as empty and takes the photo directly,
        // further down.
        if (box.PhotoId != null && FindPhoto(box.PhotoId) is not null)
        {
            if (!onReplacePill)
            {
                return AddPhotos(spread, ids);
            }

            return Distribute(spread, ids, box, box.XMm + box.WidthMm / 2, box.YMm + box.HeightMm / 2);
        }

        // A fresh collage's single frame from the first layout is laid out anew instead.
        if (spread is { IsFreeform: false, AutoGridCount: null, Items: { Count: 1 } }
            && spread.LayoutId == Layouts.FirstOrDefault()?.Id)
        {
            return AddPhotos(spread, ids);
        }

        return Distribute(spread, ids, box, box.XMm + box.WidthMm / 2, box.YMm + box.HeightMm / 2);
    }

    /// <summary>
    /// Put photos into a collage's frames: the preferred frame first, then the empty frames, then
    /// new frames stacked around the drop point until the collage's limit. Undoable.
    /// </summary>
    public EditResult Distribute(Spread spread, IReadOnlyList<string> photoIds, PhotoBox? preferredSlot, double dropXmm, double dropYmm)
    {
        if (spread.FromMockup)
        {
            return PlaceIntoMockup(spread, photoIds, preferredSlot, true);
        }

        List<string> kept = photoIds.Distinct().Where(id => FindPhoto(id) is not null).ToList();
        if (kept.Count == 0)
        {
            return EditResult.NoChange;
        }

        // A filled preferred frame adds one place, because its photo is replaced rather than
        // needing a new frame.
        int room = spread.Items.Count(b => b.PhotoId == null) + (preferredSlot?.PhotoId != null ? 1 : 0);
        int extra = Math.Max(0, kept.Count - room);
        // Only frames beyond the existing ones count toward the limit. For example, 20 frames with
        // 2 empty and 5 photos need 3 extra, a total of 23.
        if (CheckCapacity(spread, spread.Items.Count + extra) is { } refusal)
        {
            return refusal;
        }

        Record();
        Queue<string> queue = new(kept);
        if (preferredSlot is not null)
        {
            // The preferred frame always takes the first photo, replacing any photo it held, and
            // its crop is reset.
            preferredSlot.PhotoId = queue.Dequeue();
            preferredSlot.Crop = new CropSettings();
        }

        FillEmptySlots(spread, queue);

        int cascade = 0;
        int leftOver = 0;
        // The same limits as CheckCapacity apply: 100 with consent, 25 without.
        int limit = _crowdingAllowed.Contains(spread.Id) ? 100 : 25;
        while (queue.Count > 0)
        {
            if (spread.Items.Count >= limit)
            {
                // Photos past the limit are not placed. Their count goes back in the result for
                // the screen to report.
                leftOver = queue.Count;
                break;
            }

            // Each further new frame steps 12 mm down and right, so stacked frames stay visible.
            AddFrameOnTop(spread, queue.Dequeue(), dropXmm, dropYmm, cascade++);
        }

        return new EditResult(EditOutcome.Done, 0, limit, 0, 0, 0, leftOver, Project.Spreads.IndexOf(spread));
    }

    /// <summary>Fill a spread's empty frames from the queue, each frame preferring a photo of its
    /// own orientation; photos left over stay in the queue.</summary>
    public void FillEmptySlots(Spread spread, Queue<string> queue)
    {
        List<PhotoBox> empty = spread.Items.Where(b => b.PhotoId == null).ToList();
        if (queue.Count == 0 || empty.Count == 0)
        {
            return;
        }

        // The queue is copied to a list so a photo can be taken from the middle. The queue is
        // refilled with whatever is left.
        List<string> pending = new(queue);
        queue.Clear();
        foreach (PhotoBox box in empty)
        {
            if (pending.Count == 0)
            {
                break;
            }

            SlotShape shape = MatchBoxShape(box);
            // The first pending photo matching the frame's orientation is chosen. If none matches,
            // the head of the list is taken.
            int pick = pending.FindIndex(id => PhotoOrientation(FindPhoto(id)) == shape);
            if (pick < 0)
            {
                pick = 0;
            }

            box.PhotoId = pending[pick];
            box.Crop = new CropSettings();
            pending.RemoveAt(pick);
        }

        foreach (string id in pending)
        {
            queue.Enqueue(id);
        }
    }

    /// <summary>Add a frame for a photo centred on the drop point, a third of the spread wide at
    /// the photo's aspect, each further frame 12 mm down and right, kept on the page.</summary>
    private void AddFrameOnTop(Spread spread, string photoId, double dropXmm, double dropYmm, int cascade)
    {
        spread.IsFreeform = true;
        PhotoAsset? photo = FindPhoto(photoId);
        double width = Album.SpreadWidthMm / 3;
        // The height follows the photo's aspect. A photo missing from the library, or without
        // pixel sizes, gets a square frame.
        double height = photo is not null && photo.WidthPx > 0 && photo.HeightPx > 0
            ? width * photo.HeightPx / photo.WidthPx
            : width;
        // Capping each axis separately on a very tall photo can change the frame's aspect.
        width = Math.Min(width, Album.SpreadWidthMm);
        height = Math.Min(height, Album.PageHeightMm);
        double centreX = dropXmm + cascade * 12;
        double centreY = dropYmm + cascade * 12;
        spread.Items.Add(new PhotoBox
        {
            Id = NextBoxId(spread),
            PhotoId = photoId,
            XMm = Math.Clamp(centreX - width / 2, 0, Math.Max(0, Album.SpreadWidthMm - width)),
            YMm = Math.Clamp(centreY - height / 2, 0, Math.Max(0, Album.PageHeightMm - height)),
            WidthMm = width,
            HeightMm = height,
            Crop = new CropSettings(),
        });
    }

    /// <summary>Take a photo off a collage: a mockup page keeps the emptied frame; any other
    /// collage is laid out again with the photos left, or reduced to one empty frame. Undoable.</summary>
    public EditResult RemovePhoto(Spread spread, PhotoBox target)
    {
        if (!spread.Items.Contains(target))
        {
            return EditResult.NoChange;
        }

        Record();
        if (spread.FromMockup)
        {
            // A mockup page keeps its frame and only empties it, preserving the design.
            target.PhotoId = null;
            target.Crop = new CropSettings();
            return EditResult.Done;
        }

        // The target frame is excluded by reference, and frames whose photo left the library are
        // dropped too.
        List<string> remaining = spread.Items
            .Where(b => !ReferenceEquals(b, target))
            .Select(b => b.PhotoId)
            .Where(id => id != null && FindPhoto(id) is not null)
            .Select(id => id!)
            .ToList();
        if (remaining.Count == 0)
        {
            // With no photos left, the collage becomes a one-cell grid with one empty frame, so it
            // stays tappable.
            spread.IsFreeform = false;
            spread.AutoGridCount = 1;
            ClearArrangement(spread);
            spread.Items.Add(new PhotoBox { Id = "box_001", Crop = new CropSettings() });
            ComputeNonFreeformGeometry(spread);
        }
        else
        {
            ApplyAutoCollage(spread, remaining, layoutHistory: null);
        }

        return EditResult.Done;
    }

    /// <summary>
    /// Move a photo from one collage to another, or (with no target) onto a fresh collage at
    /// <paramref name="insertAt"/>. A source collage left without photos is removed, unless it is
    /// a mockup page, which keeps its emptied frame. Undoable.
    /// </summary>
    public EditResult MovePhoto(PhotoBox dragBox, Spread source, Spread? target, int insertAt = -1)
    {
        string? photoId = dragBox.PhotoId;
        if (photoId is null || FindPhoto(photoId) is null || ReferenceEquals(source, target))
        {
            return EditResult.NoChange;
        }

        // Photos already on the target are read before anything changes, since the source and
        // target are distinct.
        List<string>? targetIds = target?.Items.Where(b => b.PhotoId != null).Select(b => b.PhotoId!).ToList();
        if (target is { FromMockup: true })
        {
            int free = FreeFrames(target).Count;
            if (free == 0)
            {
                // A full mockup target refuses before Record, leaving nothing changed.
                return MockupRefusal(target, 1, free);
            }
        }
        else if (target is not null && CheckCapacity(target, targetIds!.Count + 1) is { } refusal)
        {
            return refusal;
        }

        Record();
        List<string> sourceIds = source.Items
            .Where(b => b.PhotoId != null && !ReferenceEquals(b, dragBox))
            .Select(b => b.PhotoId!)
            .ToList();
        int sourceIndex = Project.Spreads.IndexOf(source);
        // A mockup source keeps its emptied frame. Any other source is removed when empty, or laid
        // out again.
        if (source.FromMockup)
        {
            dragBox.PhotoId = null;
            dragBox.Crop = new CropSettings();
        }
        else if (sourceIds.Count == 0)
        {
            Project.Spreads.Remove(source);
            // Removing the source shifts later positions down by one, so the insert position
            // follows it.
            if (insertAt > sourceIndex)
            {
                insertAt--;
            }
        }
        else
        {
            ApplyAutoCollage(source, sourceIds, layoutHistory: null);
        }

        int landed;
        if (target is null)
        {
            Spread fresh = new() { Id = NextSpreadId(), LayoutId = Layouts.FirstOrDefault()?.Id ?? string.Empty };
            // A negative insertAt means the end of the album. The position is then clamped into
            // range.
            insertAt = Math.Clamp(insertAt < 0 ? Project.Spreads.Count : insertAt, 0, Project.Spreads.Count);
            Project.Spreads.Insert(insertAt, fresh);
            ApplyAutoCollage(fresh, new[] { photoId }, layoutHistory: null);
            landed = insertAt;
        }
        else if (target.FromMockup)
        {
            // Frames whose photo left the library are freed first, so the moved photo can take
            // one.
            ClearMissingPhotos(target);
            FillEmptySlots(target, new Queue<string>(new[] { photoId }));
            landed = Project.Spreads.IndexOf(target);
        }
        else
        {
            targetIds!.Add(photoId);
            ApplyAutoCollage(target, targetIds, layoutHistory: null);
            landed = Project.Spreads.IndexOf(target);
        }

        RenumberSpreads();
        // The landing index is floored at 0 in case the target is not found in the list.
        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, Math.Max(0, landed));
    }

    /// <summary>Swap the photos (and their crops) of two frames on one collage. Refused with an
    /// orientation clash when the source photo does not suit the target frame, unless
    /// <paramref name="force"/>. Undoable.</summary>
    public EditResult SwapPhotos(Spread spread, PhotoBox source, PhotoBox target, bool force = false)
    {
        if (ReferenceEquals(source, target) || !spread.Items.Contains(source) || !spread.Items.Contains(target))
        {
            return EditResult.NoChange;
        }

        // Only the source photo's fit in the target frame is checked. The reverse pairing is not
        // checked.
        if (!force && FindPhoto(source.PhotoId) is { } photo
            && OrientationClassifier.IsMismatch(photo.WidthPx, photo.HeightPx, target.WidthMm, target.HeightMm))
        {
            return new EditResult(EditOutcome.OrientationClash, 0, 0, 0, 0, 0, 0, -1);
        }

        Record();
        (target.PhotoId, source.PhotoId) = (source.PhotoId, target.PhotoId);
        (target.Crop, source.Crop) = (source.Crop, target.Crop);
        return EditResult.Done;
    }

    /// <summary>Put photos into a mockup page's free frames — <paramref name="onFrame"/> first when
    /// it is free, or when <paramref name="replace"/> allows replacing its photo. Refused when the
    /// photos do not fit. Undoable.</summary>
    public EditResult PlaceIntoMockup(Spread spread, IReadOnlyList<string> photoIds, PhotoBox? onFrame, bool replace)
    {
        List<string> candidates = MockupCandidates(spread, photoIds);
        if (candidates.Count == 0)
        {
            return EditResult.NoChange;
        }

        List<PhotoBox> free = FreeFrames(spread);
        // A frame that is already free is used first. A filled frame is used only when replacing
        // is allowed.
        bool ontoFree = onFrame is not null && free.Contains(onFrame);
        bool replacing = onFrame is not null && !ontoFree && replace;
        // Replacing a filled frame adds one place on top of the free frames.
        int room = free.Count + (replacing ? 1 : 0);
        // All or nothing: when the photos exceed the room, none are placed and no undo step is
        // recorded.
        if (candidates.Count > room)
        {
            return MockupRefusal(spread, candidates.Count, free.Count);
        }

        Record();
        // Frames holding photos missing from the library are emptied, matching the FreeFrames
        // count used for the room check.
        ClearMissingPhotos(spread);
        Queue<string> queue = new(candidates);
        if (ontoFree || replacing)
        {
            onFrame!.PhotoId = queue.Dequeue();
            onFrame.Crop = new CropSettings();
        }

        FillEmptySlots(spread, queue);
        return new EditResult(EditOutcome.Done, 0, 0, FreeFrames(spread).Count, CollageNumber(spread),
            spread.Items.Count, 0, Project.Spreads.IndexOf(spread));
    }

    /// <summary>The frames without a photo, or whose photo is no longer in the library.</summary>
    public List<PhotoBox> FreeFrames(Spread spread) =>
        spread.Items.Where(b => b.PhotoId == null || FindPhoto(b.PhotoId) is null).ToList();

    private void ClearMissingPhotos(Spread spread)
    {
        foreach (PhotoBox box in spread.Items.Where(b => b.PhotoId != null && FindPhoto(b.PhotoId) is null))
        {
            box.PhotoId = null;
            box.Crop = new CropSettings();
        }
    }

    private EditResult MockupRefusal(Spread spread, int dropped, int free)
    {
        // A page with frames reports it is full. A page with none reports that it has no frames at
        // all.
        if (spread.Items.Count != 0)
        {
            return new EditResult(EditOutcome.MockupFull, dropped, 0, free, CollageNumber(spread), spread.Items.Count, 0, -1);
        }

        return new EditResult(EditOutcome.MockupNoFrames, dropped, 0, 0, CollageNumber(spread), 0, 0, -1);
    }

    // --- Hand editing ----------------------------------------------------

    /// <summary>Snapshot the project before a pointer gesture; hand it to
    /// <see cref="EndGesture"/> when the gesture ends.</summary>
    public string BeginGesture() => History.Snapshot(Project);

    /// <summary>Record the gesture as one step when it changed the project.</summary>
    public bool EndGesture(string before) => History.PushIfChanged(before, Project);

    /// <summary>Drop a gesture without recording it: a project that changed since
    /// <paramref name="before"/> is put back as it was then.</summary>
    public void Cancel(string before)
    {
        if (History.Snapshot(Project) != before) Replace(new ProjectSerializer().Deserialize(before));
    }

    /// <summary>Turn a template-placed or auto-grid spread into free-form boxes before it is
    /// edited by hand; a free-form spread is left as it is.</summary>
    public void PrepareForHandEditing(Spread spread)
    {
        // Only a spread that is both freeform and gridless is left alone. A freeform spread still
        // carrying a grid count is baked too.
        if (spread.IsFreeform && spread.AutoGridCount is null)
        {
            return;
        }

        BakeToFreeform(spread);
        // Cleared after baking, because BakeToFreeform does not touch the grid count.
        spread.AutoGridCount = null;
    }

    /// <summary>Add an empty frame in the middle of the spread. Undoable.</summary>
    public PhotoBox AddFrame(Spread spread)
    {
        Record();
        PrepareForHandEditing(spread);
        double width = Album.SpreadWidthMm / 3;
        double height = Album.PageHeightMm / 2;
        PhotoBox box = new()
        {
            Id = NextBoxId(spread),
            XMm = (Album.SpreadWidthMm - width) / 2,
            YMm = (Album.PageHeightMm - height) / 2,
            WidthMm = width,
            HeightMm = height,
            Crop = new CropSettings(),
        };
        spread.Items.Add(box);
        return box;
    }

    /// <summary>Delete unlocked frames; the spread's last frame is emptied instead of removed.
    /// Undoable.</summary>
    public EditResult DeleteFrames(Spread spread, IReadOnlyList<PhotoBox> boxes)
    {
        // Locked frames and frames from other spreads are never deleted.
        List<PhotoBox> doomed = boxes.Where(b => spread.Items.Contains(b) && !b.Locked).ToList();
        if (doomed.Count == 0)
        {
            return EditResult.NoChange;
        }

        Record();
        PrepareForHandEditing(spread);
        foreach (PhotoBox box in doomed)
        {
            // When one frame remains it is emptied instead, so the spread never ends with no
            // frames.
            if (spread.Items.Count <= 1)
            {
                box.PhotoId = null;
                box.Crop = new CropSettings();
            }
            else
            {
                spread.Items.Remove(box);
            }
        }

        return EditResult.Done;
    }

    /// <summary>Paste copies of frames, offset and kept on the page, unlocked. Undoable.</summary>
    public List<PhotoBox> PasteFrames(Spread spread, IReadOnlyList<PhotoBox> copies, double dxMm, double dyMm)
    {
        if (copies.Count == 0)
        {
            return new List<PhotoBox>();
        }

        Record();
        PrepareForHandEditing(spread);
        List<PhotoBox> pasted = new();
        foreach (PhotoBox copy in copies)
        {
            PhotoBox box = copy.Clone();
            box.Id = NextBoxId(spread);
            box.Locked = false;
            // The position is offset from the copied frame's own position and clamped so the
            // pasted frame stays on the page.
            box.XMm = FrameGestures.ClampX(box, copy.XMm + dxMm, Album.SpreadWidthMm);
            box.YMm = FrameGestures.ClampY(box, copy.YMm + dyMm, Album.PageHeightMm);
            spread.Items.Add(box);
            pasted.Add(box);
        }

        return pasted;
    }

    /// <summary>Move a frame one step (or to the front/back) among the spread's frames.</summary>
    public bool Restack(Spread spread, PhotoBox box, ZMove move)
    {
        int index = spread.Items.IndexOf(box);
        if (index < 0)
        {
            return false;
        }

        int to = move switch
        {
            ZMove.Front => spread.Items.Count - 1,
            ZMove.Back => 0,
            ZMove.Forward => Math.Min(spread.Items.Count - 1, index + 1),
            _ => Math.Max(0, index - 1),
        };
        return RestackTo(spread, box, to);
    }

    /// <summary>Move a frame to an exact position among the spread's frames. Undoable.</summary>
    public bool RestackTo(Spread spread, PhotoBox box, int target)
    {
        int index = spread.Items.IndexOf(box);
        // The target is clamped before comparing, so a drop beyond either end that lands on the
        // same place is a no-op.
        target = Math.Clamp(target, 0, Math.Max(0, spread.Items.Count - 1));
        if (index < 0 || target == index)
        {
            return false;
        }

        Record();
        PrepareForHandEditing(spread);
        spread.Items.RemoveAt(index);
        spread.Items.Insert(target, box);
        return true;
    }

    /// <summary>Give frames, by id, new rectangles; only frames whose rectangle actually changes
    /// count. Undoable as one step.</summary>
    public bool ApplyFrameRects(Spread spread, IReadOnlyDictionary<string, FrameRect> rects)
    {
        // Ids not on this spread, and rectangles equal to the current one, are ignored. An
        // all-ignored call records nothing.
        List<KeyValuePair<string, FrameRect>> changed = rects
            .Where(kv => spread.Items.FirstOrDefault(b => b.Id == kv.Key) is { } box && FrameRect.Of(box) != kv.Value)
            .ToList();
        if (changed.Count == 0)
        {
            return false;
        }

        Record();
        // Baking runs after Record, so undo also returns the spread to its template placement.
        PrepareForHandEditing(spread);
        foreach ((string id, FrameRect rect) in changed)
        {
            if (spread.Items.FirstOrDefault(b => b.Id == id) is { } box)
            {
                (box.XMm, box.YMm, box.WidthMm, box.HeightMm) = (rect.X, rect.Y, rect.Width, rect.Height);
            }
        }

        return true;
    }

    /// <summary>Align the unlocked frames; a single frame aligns to the page.</summary>
    public bool AlignFrames(Spread spread, IReadOnlyList<PhotoBox> boxes, FrameAlignment.AlignMode mode)
    {
        List<PhotoBox> unlocked = boxes.Where(b => !b.Locked).ToList();
        if (unlocked.Count == 0)
        {
            return false;
        }

        // A lone frame aligns to the page rectangle. Several frames align to each other.
        FrameRect? page = unlocked.Count == 1
            ? FrameGestures.PageRectFor(unlocked[0], FrameGestures.SurfaceOf(Album))
            : null;
        return ApplyFrameRects(spread, FrameAlignment.Align(
            unlocked.Select(b => (b.Id, FrameRect.Of(b))).ToList(), mode, page));
    }

    /// <summary>Space three or more unlocked frames evenly, horizontally or vertically.</summary>
    public bool DistributeFrames(Spread spread, IReadOnlyList<PhotoBox> boxes, bool horizontal)
    {
        List<PhotoBox> unlocked = boxes.Where(b => !b.Locked).ToList();
        if (unlocked.Count < 3)
        {
            return false;
        }

        return ApplyFrameRects(spread, FrameAlignment.Distribute(
            unlocked.Select(b => (b.Id, FrameRect.Of(b))).ToList(), horizontal));
    }

    /// <summary>Scale and move all frames together so they sit inside the page's safe area.
    /// Undoable.</summary>
    public bool FitToSafeArea(Spread spread)
    {
        // Template geometry is refreshed first, so the bounds reflect what is shown.
        ComputeNonFreeformGeometry(spread);
        List<PhotoBox> boxes = spread.Items;
        if (boxes.Count == 0)
        {
            return false;
        }

        FrameRect bounds = FrameAlignment.Bounds(boxes.Select(b => FrameRect.Of(b)));
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        double margin = Album.SafeMarginMm;
        SafeZoneFit.Placement fit = SafeZoneFit.Place(bounds.X, bounds.Y, bounds.Width, bounds.Height,
            margin, margin,
            Math.Max(1, Album.SpreadWidthMm - 2 * margin),
            Math.Max(1, Album.PageHeightMm - 2 * margin));
        // Already inside, meaning scale 1 and no move within tolerance, records no undo step.
        if (Math.Abs(fit.Scale - 1) < 1e-9 && Math.Abs(fit.X - bounds.X) < 1e-6 && Math.Abs(fit.Y - bounds.Y) < 1e-6)
        {
            return false;
        }

        Record();
        PrepareForHandEditing(spread);
        foreach (PhotoBox box in boxes)
        {
            // Every frame scales about the group's corner. For example, with bounds X 0, fit X 10
            // and scale 0.9, a frame at 100 mm moves to 100 mm (10 + 90).
            box.XMm = fit.X + (box.XMm - bounds.X) * fit.Scale;
            box.YMm = fit.Y + (box.YMm - bounds.Y) * fit.Scale;
            box.WidthMm *= fit.Scale;
            box.HeightMm *= fit.Scale;
        }

        return true;
    }

    /// <summary>Reset a frame's photo framing (zoom and offset). Undoable.</summary>
    public bool ResetFraming(PhotoBox box)
    {
        // A frame with no crop settings at all is also reset.
        if (box.Crop is { } crop && crop.Zoom == 1 && crop.OffsetX == 0 && crop.OffsetY == 0)
        {
            return false;
        }

        Record();
        box.Crop = new CropSettings();
        return true;
    }

    public bool ResetFrameEdits(IReadOnlyList<PhotoBox> boxes) =>
        ChangeAll(boxes, box => FrameStyle.ResetEdits(box));

    public bool ApplyCornersToAll(Spread spread, PhotoBox from) =>
        ChangeAll(spread.Items, box => FrameStyle.CopyCorners(from, box));

    public bool ApplyShadowToAll(Spread spread, PhotoBox from) =>
        ChangeAll(spread.Items, box => FrameStyle.CopyShadow(from, box));

    /// <summary>Apply a change to every frame, recorded as one step only when something
    /// changed.</summary>
    private bool ChangeAll(IReadOnlyList<PhotoBox> boxes, Action<PhotoBox> change)
    {
        if (boxes.Count == 0)
        {
            return false;
        }

        // The snapshot comparison decides whether anything changed, so a change that is a no-op
        // records nothing.
        string before = History.Snapshot(Project);
        foreach (PhotoBox box in boxes.ToList())
        {
            change(box);
        }

        return History.PushIfChanged(before, Project);
    }

    /// <summary>Nudge unlocked frames by an offset; <paramref name="newStep"/> starts a new undo
    /// step, otherwise the nudge joins the one before.</summary>
    public bool NudgeFrames(Spread spread, IReadOnlyList<PhotoBox> boxes, double dxMm, double dyMm, bool newStep)
    {
        List<PhotoBox> unlocked = boxes.Where(b => !b.Locked && spread.Items.Contains(b)).ToList();
        if (unlocked.Count == 0)
        {
            return false;
        }

        // Without a new step, no snapshot is taken, so this nudge is included when the earlier
        // step's snapshot is undone.
        string? before = newStep ? History.Snapshot(Project) : null;
        PrepareForHandEditing(spread);
        if (!FrameGestures.Nudge(unlocked, dxMm, dyMm, FrameGestures.SurfaceOf(Album)))
        {
            return false;
        }

        if (before is not null)
        {
            History.PushIfChanged(before, Project);
        }

        return true;
    }

    // --- Layout choice ----------------------------------------------------

    /// <summary>
    /// The layouts offered for a spread with <paramref name="count"/> frames, best first: layouts
    /// of that frame count (and, when asked, of this page's shape), without those that would slice
    /// the photos and without hidden ones, narrowed by the filter chips where any pass, and ranked
    /// by how well they match the photos, whether they are liked and whether they suit the page.
    /// </summary>
    public List<LayoutDefinition> PresentableLayouts(Spread spread, int count, LayoutFilter? filter = null)
    {
        // The frame count must match exactly. The page-shape filter applies only when
        // OnlyThisPageShape is set.
        List<LayoutDefinition> fitting = Layouts.Where(l => l.Slots.Count == count && ForThisPageShape(l)).ToList();
        // Slicing is tested only for kinds other than User and Freeform.
        List<LayoutDefinition> unsliced = fitting
            .Where(l => l.Kind == LayoutKind.User || l.Kind == LayoutKind.Freeform || !LayoutSlicesPhotos(spread, l))
            .ToList();
        List<double?> photos = PhotoAspects(spread, count);
        // If every layout would slice the photos, the slicing ones are offered rather than none.
        List<LayoutDefinition> shown = (unsliced.Count > 0 ? unsliced : fitting)
            .Where(l => !Preferences.IsDisliked(l.Id))
            .ToList();
        LayoutFilter chips = filter ?? Filter;
        List<LayoutDefinition> filtered = shown.Where(l => LayoutFilters.Passes(chips, SlotAspects(l))).ToList();
        // If the filter chips exclude everything, the chips are ignored rather than showing an
        // empty list.
        var ranked = (filtered.Count > 0 ? filtered : shown)
            .Select((layout, index) => (Layout: layout, Index: index, Match: LayoutMatcher.Match(photos, SlotAspects(layout))))
            .ToList();
        double pageAspect = PageAspectFit.PageAspect(Album.SpreadWidthMm, Album.PageHeightMm);
        ranked.Sort((a, b) =>
        {
            int order = TemplatePreferences.Compare(
                a.Match, Preferences.IsLiked(a.Layout.Id), PageAspectFit.Suits(a.Layout, pageAspect),
                b.Match, Preferences.IsLiked(b.Layout.Id), PageAspectFit.Suits(b.Layout, pageAspect));
            // Ties keep the earlier list order, so the ranking is stable between calls.
            return order != 0 ? order : a.Index.CompareTo(b.Index);
        });
        return ranked.Select(entry => entry.Layout).ToList();
    }

    /// <summary>The hidden layouts of a frame count — what "Show unused" brings back.</summary>
    public List<LayoutDefinition> HiddenLayouts(int count) =>
        Layouts.Where(l => l.Slots.Count == count && Preferences.IsDisliked(l.Id) && ForThisPageShape(l)).ToList();

    /// <summary>Offer only layouts that suit this album's page shape.</summary>
    public bool OnlyThisPageShape { get; set; }

    private bool ForThisPageShape(LayoutDefinition layout) =>
        !OnlyThisPageShape
        || PageAspectFit.Suits(layout, PageAspectFit.PageAspect(Album.SpreadWidthMm, Album.PageHeightMm));

    /// <summary>The template a spread is placed with, or null for a freeform or auto-grid
    /// spread.</summary>
    public string? ActiveLayoutId(Spread spread) =>
        spread.AutoGridCount is not null || spread.IsFreeform ? null : spread.LayoutId;

    /// <summary>How many collages of the album are placed with a template.</summary>
    public int TemplateUsesInAlbum(string layoutId) =>
        Project.Spreads.Count(s => s.AutoGridCount is null && !s.IsFreeform && s.LayoutId == layoutId);

    /// <summary>
    /// Whether a layout would slice the spread's photos: a very tall or very wide slot (aspect
    /// 3:1 or beyond) whose assigned photo differs from it by a ratio of 1.8 or more.
    /// </summary>
    public bool LayoutSlicesPhotos(Spread spread, LayoutDefinition layout)
    {
        double pageW = Math.Max(1, Album.SpreadWidthMm), pageH = Math.Max(1, Album.PageHeightMm);
        List<double?> photos = PhotoAspects(spread, layout.Slots.Count);
        // Assign returns, for each slot, the index of the photo placed there.
        int[] assignment = SlotFit.Assign(photos, SlotAspects(layout));
        for (int i = 0; i < layout.Slots.Count; i++)
        {
            LayoutSlot slot = layout.Slots[i];
            if (slot.W <= 0 || slot.H <= 0)
            {
                continue;
            }

            // The slot's aspect is measured on this album's page. For example, a 0.9 × 0.1 slot on
            // a 600 × 300 mm spread is 0.9 × 600 / (0.1 × 300) = 18.
            double slotAspect = slot.W * pageW / (slot.H * pageH);
            // An empty slot is compared as if it held a square photo.
            double photoAspect = photos[assignment[i]] ?? 1.0;
            double mismatch = Math.Max(slotAspect / photoAspect, photoAspect / slotAspect);
            // Both conditions are required. A 3:1 slot holding a 2:1 photo (mismatch 1.5) passes,
            // while a 3:1 slot holding a square photo (mismatch 3) slices.
            if ((slotAspect >= 3.0 || slotAspect <= 1.0 / 3.0) && mismatch >= 1.8)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The aspects of the photos in the spread's first <paramref name="count"/> frames, in frame
    /// order; null for a frame that is missing or holds no photo.
    /// </summary>
    public List<double?> PhotoAspects(Spread spread, int count)
    {
        // The list always has count entries, padded with null past the spread's last frame.
        return Enumerable.Range(0, count)
            .Select(i => i < spread.Items.Count && spread.Items[i].PhotoId is { } id ? AspectOfPhoto(id) : (double?)null)
            .ToList();
    }

    /// <summary>
    /// A layout's slot aspects on this album's page, in the same terms as
    /// <see cref="PhotoAspects"/>; zero for a slot without a size.
    /// </summary>
    public List<double> SlotAspects(LayoutDefinition layout)
    {
        double pageW = Math.Max(1, Album.SpreadWidthMm), pageH = Math.Max(1, Album.PageHeightMm);
        // Slot aspects use the same page-size floors as LayoutSlicesPhotos, so the two stay
        // comparable.
        return layout.Slots.Select(slot => slot.W > 0 && slot.H > 0 ? slot.W * pageW / (slot.H * pageH) : 0.0).ToList();
    }

    /// <summary>
    /// Place a stored layout on a spread (<see cref="ApplyLayoutToSpread"/>): its photos are
    /// re-fitted onto the layout's slots orientation-aware, its styling, background, texts and
    /// figures applied. Nothing happens when the layout is unknown or already active. Undoable.
    /// </summary>
    public EditResult ApplyLayout(Spread spread, string layoutId)
    {
        // Applying the already-active layout is a no-op, so reselecting it records no step.
        if (Layouts.FirstOrDefault(l => l.Id == layoutId) is not { } layout || ActiveLayoutId(spread) == layoutId)
        {
            return EditResult.NoChange;
        }

        Record();
        ApplyLayoutToSpread(spread, layout);
        return EditResult.Done;
    }

    /// <summary>
    /// The layout Tab/Shift+Tab moves to from this spread's current arrangement, wrapping at both
    /// ends, relative to <i>presentable</i> layouts only (<see cref="PresentableLayouts"/>) — hidden
    /// templates (see <see cref="HiddenLayouts"/>) are never cycled into. Cycling keys off
    /// <see cref="ActiveLayoutId"/>, not <see cref="Spread.LayoutId"/>. Returns the
    /// layout applied plus its position and the total for the toast ("2/38 · …"), or null when
    /// there isn't a single matching layout (nothing to cycle to).
    /// </summary>
    public (LayoutDefinition Layout, int Position, int Total)? CycleLayout(Spread spread, int direction = 1)
    {
        int count = spread.Items.Count;
        List<LayoutDefinition> candidates = PresentableLayouts(spread, count);
        if (candidates.Count == 0)
        {
            return null;
        }

        string? activeId = ActiveLayoutId(spread);
        // A freeform or grid spread, or one whose layout is not presentable, starts cycling at
        // either end.
        int currentIndex = activeId is null ? -1 : candidates.FindIndex(l => l.Id == activeId);
        int step = direction < 0 ? -1 : 1;
        // Wrapping works in both directions. For example, index 0 with step -1 over 5 layouts
        // gives ((-1 % 5) + 5) % 5 = 4.
        int nextIndex = currentIndex < 0
            ? (step > 0 ? 0 : candidates.Count - 1)
            : ((currentIndex + step) % candidates.Count + candidates.Count) % candidates.Count;
        LayoutDefinition next = candidates[nextIndex];

        Record();
        ApplyLayoutToSpread(spread, next);
        return (next, nextIndex + 1, candidates.Count);
    }

    /// <summary>
    /// Place a layout on a spread: the spread takes the layout's id, its boxes are reconciled with
    /// the layout's slots and its photos re-assigned orientation-aware
    /// (<see cref="FitPhotosToSlots"/>), the slots' styling, the design's background, texts and
    /// figures are applied, and the geometry is derived from the slots. Used by
    /// <see cref="ApplyLayout"/> and <see cref="CycleLayout"/>.
    /// </summary>
    public void ApplyLayoutToSpread(Spread spread, LayoutDefinition layout)
    {
        spread.FromMockup = false;
        spread.LayoutId = layout.Id;
        // A previous AutoGrid generator count must not outlive the template choice — the
        // generator still wins at the geometry dispatch.
        spread.AutoGridCount = null;
        spread.IsFreeform = false;
        // Photos are fitted first because styling and geometry index the boxes by slot, and they
        // must see the final order.
        FitPhotosToSlots(spread, layout);
        ApplyTemplateStyleToBoxes(spread, layout);
        ApplyTemplateBackgroundAndTexts(spread, layout);
        // Geometry comes last, once the box count and order match the slots.
        ComputeNonFreeformGeometry(spread);
    }

    /// <summary>
    /// Orientation-aware fit: the spread's boxes are reconciled with the layout's
    /// slot count, then reordered so each slot gets the box whose photo suits its shape — a
    /// portrait slot a portrait photo, a landscape slot a landscape one — instead of strictly
    /// positionally.
    /// </summary>
    public void FitPhotosToSlots(Spread spread, LayoutDefinition layout)
    {
        int slotCount = layout.Slots.Count;
        if (slotCount == 0)
        {
            return;
        }

        // The frame count is matched to the slots first, so Assign's indices fall inside Items.
        ReconcileSpreadItems(spread, slotCount);

        // SlotFit gives, for each slot, the index of the box assigned to it.
        List<PhotoBox> assigned = SlotFit.Assign(PhotoAspects(spread, slotCount), SlotAspects(layout))
            .Select(photoIndex => spread.Items[photoIndex])
            .ToList();

        // The same box objects are reordered, so each keeps its photo and crop.
        spread.Items.Clear();
        spread.Items.AddRange(assigned);
    }

    /// <summary>
    /// Apply a template's captured slot styling (corners, border, shadow, filter, opacity,
    /// rotation, fade, mask) onto a spread's boxes, and take the template's gap.
    /// <see cref="PhotoBox.WidthMm"/>/<see cref="PhotoBox.HeightMm"/> aren't touched (those come
    /// from slot geometry). A template without styled slots leaves the current look untouched.
    /// </summary>
    public void ApplyTemplateStyleToBoxes(Spread spread, LayoutDefinition layout)
    {
        // A layout without any styled slot leaves both the frames' look and the gap untouched.
        if (layout is null || layout.Slots.Count == 0 || !layout.Slots.Any(s => s.Styled))
        {
            return;
        }

        // Styled geometry is independent of photos: empty frames receive it too.
        ReconcileSpreadItems(spread, layout.Slots.Count);
        // The spread takes the template's gap only when the template carries styling.
        spread.GapPt = layout.GapPt;

        for (int i = 0; i < layout.Slots.Count && i < spread.Items.Count; i++)
        {
            LayoutSlot slot = layout.Slots[i];
            if (!slot.Styled)
            {
                continue;
            }

            PhotoBox box = spread.Items[i];
            box.CornerRadiusTLPt = slot.CornerRadiusTLPt;
            box.CornerRadiusTRPt = slot.CornerRadiusTRPt;
            box.CornerRadiusBRPt = slot.CornerRadiusBRPt;
            box.CornerRadiusBLPt = slot.CornerRadiusBLPt;
            box.BorderPt = slot.BorderPt;
            box.BorderColor = slot.BorderColor;
            box.ShadowEnabled = slot.ShadowEnabled;
            box.ShadowAngle = slot.ShadowAngle;
            box.ShadowDistancePt = slot.ShadowDistancePt;
            box.ShadowBlurPt = slot.ShadowBlurPt;
            box.ShadowColor = slot.ShadowColor;
            box.ShadowOpacity = slot.ShadowOpacity;
            box.GrayscaleAmount = slot.GrayscaleAmount;
            box.Contrast = slot.Contrast;
            box.Opacity = slot.Opacity;
            // A mirrored or flipped arrangement reads these against the flipped world
            // too, so the pictures turn with their frames rather than countering them.
            bool mirrorsWorld = spread.Mirrored ^ spread.FlippedVertically;
            box.RotationDeg = mirrorsWorld
                ? SpreadMirror.FlipRotation(slot.RotationDeg) : slot.RotationDeg;
            box.FrameRotationDeg = mirrorsWorld
                ? SpreadMirror.FlipRotation(slot.FrameRotationDeg) : slot.FrameRotationDeg;
            box.PhotoFollowsFrame = slot.PhotoFollowsFrame;
            box.MayLeavePage = slot.MayLeavePage;
            box.FadeEnabled = slot.FadeEnabled;
            box.FadeX1 = slot.FadeX1;
            box.FadeY1 = slot.FadeY1;
            box.FadeX2 = slot.FadeX2;
            box.FadeY2 = slot.FadeY2;
            box.FadeStartOpacity = slot.FadeStartOpacity;
            box.FadeEndOpacity = slot.FadeEndOpacity;
            box.MaskShape = slot.MaskShape;
            box.MaskImagePath = slot.MaskImagePath;
            box.MaskRotationDeg = slot.MaskRotationDeg;
            box.MaskInverse = slot.MaskInverse;
            box.MaskOffsetX = slot.MaskOffsetX;
            box.MaskOffsetY = slot.MaskOffsetY;
        }
    }

    /// <summary>
    /// Carry a design's background, texts and figures onto the spread. Text positions, font sizes
    /// and border weights are scaled from the page size the design was authored at to the album's
    /// page; figures are stored as fractions of the page. A design without a background, texts or
    /// figures leaves the spread's own untouched.
    /// </summary>
    public void ApplyTemplateBackgroundAndTexts(Spread spread, LayoutDefinition layout)
    {
        // A design with none of the three leaves the spread's background, texts and figures as
        // they were.
        if (layout.Background is null && layout.Texts.Count == 0 && layout.Elements.Count == 0)
        {
            return;
        }

        // The design's base colour layer (absent on templates that carry none).
        if (layout.Background is { } background)
        {
            spread.Background = background.Clone();
        }

        if (layout.Texts.Count > 0)
        {
            // Designed texts replace the spread's own texts, and its figures with them.
            spread.Texts.Clear();
            // Figures are cleared along with texts even when the design has no figures, so old
            // figures do not survive under a designed text layer.
            spread.Elements.Clear();
            foreach (TextItem text in layout.Texts)
            {
                TextItem copy = text.Clone();
                copy.Id = NextTextId(spread);
                // Positions scale by the page ratio. For example, authored at 600 mm wide on a 300
                // mm album gives a factor of 0.5, so a 36 pt title becomes 18 pt. An unknown
                // authored size scales by 1.
                copy.XMm = text.XMm * (layout.AuthoredSpreadWidthMm > 0 ? Album.SpreadWidthMm / layout.AuthoredSpreadWidthMm : 1);
                copy.YMm = text.YMm * (layout.AuthoredPageHeightMm > 0 ? Album.PageHeightMm / layout.AuthoredPageHeightMm : 1);
                copy.FontSizePt = text.FontSizePt * (layout.AuthoredSpreadWidthMm > 0 ? Album.SpreadWidthMm / layout.AuthoredSpreadWidthMm : 1);
                copy.BorderPt = text.BorderPt * (layout.AuthoredSpreadWidthMm > 0 ? Album.SpreadWidthMm / layout.AuthoredSpreadWidthMm : 1);
                spread.Texts.Add(copy);
            }

            // Raised only when texts were actually placed, after they are on the spread.
            DesignTextsApplied?.Invoke(layout);
        }

        if (layout.Elements.Count > 0)
        {
            spread.Elements.Clear();
            foreach (LayoutElement el in layout.Elements)
            {
                spread.Elements.Add(new ElementItem
                {
                    Id = NextElementId(spread),
                    Path = el.Path,
                    Shape = el.Shape,
                    FillColor = el.FillColor,
                    FillOpacity = el.FillOpacity,
                    StrokePt = el.StrokePt,
                    StrokeColor = el.StrokeColor,
                    CornerRadiusMm = el.CornerRadiusMm,
                    XMm = el.X * Album.SpreadWidthMm,
                    YMm = el.Y * Album.PageHeightMm,
                    WidthMm = el.W * Album.SpreadWidthMm,
                    HeightMm = el.H * Album.PageHeightMm,
                    RotationDeg = el.RotationDeg,
                    Opacity = el.Opacity,
                });
            }
        }
    }

    /// <summary>Raised when a design's texts have been placed on a spread.</summary>
    public event Action<LayoutDefinition>? DesignTextsApplied;

    public static string NextTextId(Spread spread) => NextId(spread.Texts.Select(t => t.Id), "text_");

    public static string NextElementId(Spread spread) => NextId(spread.Elements.Select(e => e.Id), "element_");

    public static string NextBoxId(Spread spread) => NextId(spread.Items.Select(b => b.Id), "box_");

    private static string NextId(IEnumerable<string> ids, string prefix)
    {
        int max = 0;
        foreach (string id in ids)
        {
            // Only ids of the form prefix plus a number are counted, and the next id is one past
            // the highest. For example, box_003 leads to box_004, while text ids are ignored for
            // boxes.
            if (id.StartsWith(prefix, StringComparison.Ordinal) &&
                int.TryParse(id.AsSpan(prefix.Length), out int n))
            {
                max = Math.Max(max, n);
            }
        }

        return $"{prefix}{max + 1:000}";
    }

    // --- Mockup overflow ----------------------------------------------------

    /// <summary>
    /// The plan when a mockup page is offered more photos than its free frames can hold: the
    /// photos that fit here, how many the following mockup pages' free frames take (by collage
    /// number), how many are left for new collages, and the position after the last page the
    /// overflow touched — where fresh collages belong. Null when nothing overflows, or when the
    /// page has no free frame at all.
    /// </summary>
    public MockupOverflowPlan? PlanMockupOverflow(Spread spread, IReadOnlyList<string> photoIds)
    {
        List<string> candidates = MockupCandidates(spread, photoIds);
        int free = FreeFrames(spread).Count;
        // When there is no free frame, or everything fits, no plan is needed.
        if (free == 0 || candidates.Count <= free)
        {
            return null;
        }

        int remaining = candidates.Count - free;
        List<(int CollageNumber, int Count)> perSpread = [];
        int spreadIndex = Project.Spreads.IndexOf(spread);
        // Overflow flows only into the consecutive mockup pages that follow. It stops at the first
        // page that is not a mockup page.
        for (int i = spreadIndex + 1; i < Project.Spreads.Count && remaining > 0; i++)
        {
            if (!Project.Spreads[i].FromMockup)
            {
                break;
            }

            int f = FreeFrames(Project.Spreads[i]).Count;
            if (f > 0)
            {
                int take = Math.Min(f, remaining);
                perSpread.Add((i + 1, take));
                remaining -= take;
            }

            // A full mockup page still advances the end position, so new collages go after it.
            spreadIndex = i;
        }

        // The insert position is one past the last mockup page walked.
        return new MockupOverflowPlan(candidates.Count, candidates.Take(free).ToList(), perSpread, remaining,
            spreadIndex + 1);
    }

    /// <summary>Place only as many of the photos as this mockup page's free frames can hold,
    /// leaving the rest out. Undoable as one step.</summary>
    public EditResult PlaceIntoMockupKeepingFirst(Spread spread, IReadOnlyList<string> photoIds, PhotoBox? onFrame = null)
    {
        // Placement is trimmed to the free-frame count first, so PlaceIntoMockup cannot refuse for
        // lack of room.
        return PlaceIntoMockup(spread, MockupCandidates(spread, photoIds).Take(FreeFrames(spread).Count).ToList(),
            onFrame, false);
    }

    /// <summary>
    /// Keep flowing: the candidates fill this page's free frames, the rest go to the following
    /// mockup pages' free frames, and finally into new collages of 25 photos each, inserted after
    /// the last page touched. Undoable as one step.
    /// </summary>
    public EditResult PlaceIntoMockupFlowingOn(Spread spread, IReadOnlyList<string> photoIds, PhotoBox? onFrame = null)
    {
        Queue<string> rest = new(MockupCandidates(spread, photoIds));
        if (rest.Count == 0)
        {
            return EditResult.NoChange;
        }

        Record();
        int host = Project.Spreads.IndexOf(spread);

        // Frames whose photo left the library count as free again.
        ClearMissingPhotos(spread);

        // A null frame passes the first test but is not found in Items, so nothing is placed
        // directly.
        if (onFrame?.PhotoId is null && spread.Items.Contains(onFrame!))
        {
            onFrame!.PhotoId = rest.Dequeue();
            onFrame.Crop = new CropSettings();
        }

        FillEmptySlots(spread, rest);

        int lastTouchedSpread = host;
        for (int i = host + 1; i < Project.Spreads.Count && rest.Count > 0 && Project.Spreads[i].FromMockup; i++)
        {
            var next = Project.Spreads[i];
            ClearMissingPhotos(next);
            // Photos already on the next page skip it but stay in the flow, so they can reach
            // later pages or new collages.
            List<string> already = rest.Where(id => next.Items.Any(b => b.PhotoId == id)).ToList();
            Queue<string> here = new(rest.Except(already));
            FillEmptySlots(next, here);
            // What continues is whatever this page left, plus the skipped photos, in the original
            // order.
            rest = new Queue<string>(rest.Where(id => here.Contains(id) || already.Contains(id)));
            lastTouchedSpread = i;
        }

        int insertAt = lastTouchedSpread + 1;
        // The rest goes onto new collages of up to 25 photos each, inserted one after another
        // after the last page touched.
        foreach (string[] chunk in rest.Chunk(25))
        {
            Spread collage = new() { Id = NextSpreadId(), LayoutId = Layouts.FirstOrDefault()?.Id ?? string.Empty };
            Project.Spreads.Insert(insertAt++, collage);
            // Renumbered per insert so indexes stay consecutive before each layout.
            RenumberSpreads();
            ApplyAutoCollage(collage, chunk.ToList(), layoutHistory: null);
        }

        return new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, host);
    }

    /// <summary>The photos a mockup page can take in: library photos not already on it, without
    /// repeats, in the order given.</summary>
    private List<string> MockupCandidates(Spread spread, IReadOnlyList<string> photoIds) =>
        photoIds.Distinct()
            .Where(id => FindPhoto(id) is not null && spread.Items.All(b => b.PhotoId != id))
            .ToList();

    // --- Text ----------------------------------------------------------

    public TextItem AddText(Spread spread)
    {
        Record();
        var text = new TextItem
        {
            Id = NextTextId(spread),
            Text = EngineStrings.YourText,
            XMm = Album.SpreadWidthMm * 0.3,
            YMm = Album.PageHeightMm * 0.45,
            FontSizePt = 36,
        };
        spread.Texts.Add(text);
        return text;
    }

    public bool DeleteText(Spread spread, TextItem text)
    {
        if (!spread.Texts.Contains(text))
        {
            return false;
        }

        Record();
        spread.Texts.Remove(text);
        return true;
    }

    public ElementItem AddImageElement(Spread spread, string path, int pixelWidth, int pixelHeight)
    {
        Record();
        double widthMm = Album.SpreadWidthMm * 0.25;
        // The element's height follows the picture's aspect. Without pixel sizes it is square.
        double heightMm = pixelWidth > 0 && pixelHeight > 0 ? widthMm * pixelHeight / pixelWidth : widthMm;
        var element = new ElementItem
        {
            Id = NextElementId(spread),
            Path = path,
            WidthMm = widthMm,
            HeightMm = heightMm,
            XMm = (Album.SpreadWidthMm - widthMm) / 2,
            YMm = (Album.PageHeightMm - heightMm) / 2,
        };
        spread.Elements.Add(element);
        return element;
    }

    /// <summary>Add a shape in the middle of the spread: white fill with a dark 2 pt outline,
    /// square or wider than tall.</summary>
    public ElementItem AddShape(Spread spread, string shape, bool square)
    {
        Record();
        double size = Album.SpreadWidthMm * 0.15;
        // The non-square shape is 0.66 times as tall as it is wide.
        double height = square ? size : size * 0.66;
        var element = new ElementItem
        {
            Id = NextElementId(spread),
            Shape = shape,
            FillColor = "#FFFFFF",
            FillOpacity = 1.0,
            StrokePt = 2,
            StrokeColor = "#333333",
            WidthMm = size,
            HeightMm = height,
            XMm = (Album.SpreadWidthMm - size) / 2,
            YMm = (Album.PageHeightMm - height) / 2,
        };
        spread.Elements.Add(element);
        return element;
    }

    /// <summary>Delete a picture element from its collage; a locked element stays.</summary>
    public bool DeleteElement(Spread spread, ElementItem element)
    {
        if (!spread.Elements.Contains(element) || element.Locked)
        {
            return false;
        }

        Record();
        spread.Elements.Remove(element);
        return true;
    }

    public bool RestackText(Spread spread, TextItem text, ZMove move) =>
        Restack(spread.Texts, text, move);

    public bool RestackElement(Spread spread, ElementItem element, ZMove move) =>
        Restack(spread.Elements, element, move);

    private bool Restack<T>(List<T> stack, T item, ZMove move)
    {
        int index = stack.IndexOf(item);
        if (index < 0)
        {
            return false;
        }

        int to = move switch
        {
            ZMove.Front => stack.Count - 1,
            ZMove.Back => 0,
            ZMove.Forward => Math.Min(stack.Count - 1, index + 1),
            _ => Math.Max(0, index - 1),
        };
        // A move that ends where it started records nothing.
        if (to == index)
        {
            return false;
        }

        Record();
        stack.RemoveAt(index);
        stack.Insert(to, item);
        return true;
    }

    /// <summary>Restack any element — photo frame or shape — among all of them, one step:
    /// "in front of the photo below" is the case that motivates this, since shapes and frames
    /// overlap one another freely.</summary>
    public bool RestackAcross(Spread spread, object layer, ZMove move)
    {
        List<object> stack = SpreadStack.Order(spread);
        int index = stack.IndexOf(layer);
        if (index < 0)
        {
            return false;
        }

        int to = move switch
        {
            ZMove.Front => stack.Count - 1,
            ZMove.Back => 0,
            ZMove.Forward => Math.Min(stack.Count - 1, index + 1),
            _ => Math.Max(0, index - 1),
        };
        return MoveLayerTo(spread, layer, to);
    }

    /// <summary>Move a layer to an exact position in the combined stack — the layers panel's
    /// drop point, so a row can be dragged row to row rather than walked up one step at a
    /// time.</summary>
    public bool MoveLayerTo(Spread spread, object layer, int target)
    {
        List<object> stack = SpreadStack.Order(spread);
        int index = stack.IndexOf(layer);
        target = Math.Clamp(target, 0, Math.Max(0, stack.Count - 1));
        if (index < 0 || target == index)
        {
            return false;
        }

        Record();
        if (layer is PhotoBox)
        {
            // Moving a frame in the combined stack turns a template spread freeform first, so its
            // order can be set by hand.
            PrepareForHandEditing(spread);
        }

        return SpreadStack.MoveTo(spread, layer, target);
    }

    /// <summary>
    /// Turn a drawn shape into a photo frame IN PLACE and return it — the shape's
    /// box, corners, line and turn become the frame's, the frame takes the shape's own place
    /// in the layer order, and the shape is gone. From there filling and nesting are the
    /// frame's ordinary operations under their own names. Returns null when the element is
    /// not a shape. Undoable as one step.
    /// </summary>
    public PhotoBox? ShapeToFrame(Spread spread, ElementItem shape)
    {
        if (!shape.IsShape || !spread.Elements.Contains(shape))
        {
            return null;
        }

        Record();
        PrepareForHandEditing(spread);
        // The shape name is normalised before matching against outline shapes. Unknown shapes
        // become a rectangle mask.
        string mask = (shape.Shape ?? string.Empty).Trim().ToLowerInvariant();
        // The radius converts from millimetres to points. For example, 5 mm becomes 5 × 72 / 25.4
        // ≈ 14.2 pt, applied to every corner.
        double roundPt = shape.CornerRadiusMm * 72.0 / 25.4;
        PhotoBox box = new()
        {
            Id = NextBoxId(spread),
            XMm = shape.XMm,
            YMm = shape.YMm,
            WidthMm = shape.WidthMm,
            HeightMm = shape.HeightMm,
            MaskShape = ElementItem.OutlineShapes.Contains(mask) ? mask : ElementItem.RectangleShape,
            CornerRadiusTLPt = roundPt,
            CornerRadiusTRPt = roundPt,
            CornerRadiusBRPt = roundPt,
            CornerRadiusBLPt = roundPt,
            BorderPt = shape.StrokePt,
            BorderColor = shape.StrokeColor,
            FrameRotationDeg = shape.RotationDeg,
            Opacity = shape.Opacity,
            Locked = shape.Locked,
            Z = shape.Z,
            Crop = new CropSettings(),
        };
        spread.Elements.Remove(shape);
        spread.Items.Add(box);
        // A shape with an explicit layer position reapplies the combined order, so the new frame
        // takes its place.
        if (box.Z is not null)
        {
            SpreadStack.Apply(spread, SpreadStack.Order(spread));
        }

        return box;
    }

    /// <summary>Fill a drawn shape with photos — the shape becomes a frame first (see
    /// <see cref="ShapeToFrame"/>), then the ordinary drop rules apply to it.</summary>
    public EditResult DropOnShape(Spread spread, ElementItem shape, IReadOnlyList<string> ids)
    {
        PhotoBox? box = ShapeToFrame(spread, shape);
        return box is null ? EditResult.NoChange : DropOnFrame(spread, box, ids, false);
    }

    /// <summary>Human name of a shape by kind and proportions, for the layers panel.</summary>
    public static string ShapeName(ElementItem element)
    {
        // Within 0.5 mm of square counts as equal-sided, naming a circle or a square.
        bool equalSides = Math.Abs(element.WidthMm - element.HeightMm) < 0.5;
        return (element.Shape ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            ElementItem.EllipseShape => equalSides ? EngineStrings.Circle : EngineStrings.Ellipse,
            ElementItem.TriangleShape => EngineStrings.Triangle,
            ElementItem.DiamondShape => EngineStrings.Diamond,
            ElementItem.StarShape => EngineStrings.Star,
            ElementItem.HeartShape => EngineStrings.Heart,
            _ => equalSides ? EngineStrings.Square2 : EngineStrings.Rectangle,
        };
    }
}
