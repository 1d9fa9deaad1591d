/*
 * Computes photo-collage cell rectangles in the unit square for a given number of photos. Tile
 * serves manual presets: counts 1-10 pick from 20 shapes, counts 11-25 from 8, and larger counts
 * pick a row count near the square root. CreativeTile builds generated layouts whose cell sizes
 * follow each photo's aspect and a per-variant jitter. Both assemble results from small builders:
 * GridInRect and Distribute make grids, InRect maps a unit-space layout into a sub-rectangle, and
 * Pad and the mirrors reshape finished lists. DefaultLayoutDefinitions runs Tile over counts 1-25
 * to produce saved slot definitions, and every entry point wraps the variant index with a modulo
 * that also handles negative numbers.
 */
namespace TalbeLor.Editor;

using System;
using System.Collections.Generic;
using System.Linq;
using TalbeLor.Core.Models;

/// <summary>
/// Layout engines. Tile and CreativeTile return cells in normalized 0-1 slot space,
/// so the preview and design export reuse them.
/// </summary>
public static class CollageLayout
{
    /// <summary>
    /// Entry i names case i of the 20-way switch in PresetCells, for example 17 "Mosaic Right" is
    /// the mirrored Mosaic and 18 "Story Bottom" the vertically mirrored story bands.
    /// </summary>
    private static readonly string[] PresetNames =
    {
        "Balanced", "Columns", "Rows", "Hero Left", "Hero Right",
        "Hero Top", "Hero Bottom", "Mosaic", "Two Pages", "Story Bands",
        "Framed", "Spaced Row", "Spaced Stack", "Big Hero L", "Big Hero R",
        "Big Hero T", "Big Hero B", "Mosaic Right", "Story Bottom", "Framed Pages"
    };

    /// <summary>
    /// Entry i names case i of the CreativeTile switch for four or more photos; "Flow", "Quiet" and
    /// "Rhythm" all fall to the default plain rows, and only the first six entries are reachable
    /// for a single photo.
    /// </summary>
    private static readonly string[] CreativeNames =
    {
        "Flow", "Hero Left", "Hero Right", "Story", "Mosaic", "Two Pages",
        "Quiet", "Hero Top", "Hero Bottom", "Rhythm", "Editorial", "Open"
    };

    public const int PresetsPerCount = 20;
    /// <summary>
    /// Preset count for 11-25 photos, matching the eight cases of the count &gt; 10 switch in
    /// PresetCells.
    /// </summary>
    private const int ExtendedPresetsPerCount = 8;

    /// <summary>Number of manual layout presets available for a photo count.</summary>
    public static int VariantCount(int count) => count switch
    {
        >= 1 and <= 10 => PresetsPerCount,
        > 10 and <= 25 => ExtendedPresetsPerCount,
        _ => RowCandidates(count).Count
    };

    /// <summary>Name of manual preset <paramref name="variant"/>.</summary>
    public static string VariantName(int variant) => PresetNames[NormalizeVariant(variant)];

    /// <summary>
    /// For 11-25 photos the names follow the eight-case switch in PresetCells, but the variant is
    /// matched as given without the modulo wrap, so any value outside 1-7 reads "Balanced"; all
    /// other counts use the 20-entry table.
    /// </summary>
    public static string VariantName(int variant, int count)
    {
        if (count >= 11 && count <= 25)
        {
            return variant switch
            {
                1 => "Two Pages",
                2 => "Story Bands",
                3 => "Framed",
                4 => "Hero Left",
                5 => "Hero Top",
                6 => "Mosaic",
                7 => "Story Bottom",
                _ => "Balanced"
            };
        }

        return VariantName(variant);
    }

    /// <summary>Number of generated creative layouts available for a photo count.</summary>
    public static int CreativeVariantCount(int count) => count <= 1 ? 6 : CreativeNames.Length;

    /// <summary>Name of a generated creative layout for a photo count.</summary>
    public static string CreativeVariantName(int variant, int count)
    {
        // Wrapping with the double modulo keeps negative variants in range, e.g. variant -1 with
        // 12 names gives ((-1 % 12) + 12) % 12 = 11, "Open".
        var n = CreativeVariantCount(count);
        return CreativeNames[((variant % n) + n) % n];
    }

    /// <summary>
    /// Generated layouts: an empty list for no photos, a single-photo shape for one, SmallCreative
    /// for two or three, and a variant switch for four or more, with cell order matching the order
    /// of aspects.
    /// </summary>
    public static List<Cell> CreativeTile(IReadOnlyList<double> aspects, bool keepAspect, int variant = 0)
    {
        var count = aspects.Count;
        if (count <= 0) return new List<Cell>();
        var n = CreativeVariantCount(count);
        variant = ((variant % n) + n) % n;

        // After wrapping, a single photo only sees variants 0-5 of the 20 single-photo shapes.
        if (count == 1) return SinglePhotoPreset(variant);
        if (count <= 3) return SmallCreative(aspects, keepAspect, variant);

        return variant switch
        {
            1 => HeroCreative(aspects, keepAspect, variant, "left"),
            2 => HeroCreative(aspects, keepAspect, variant, "right"),
            3 => CreativeRows(aspects, keepAspect, variant, story: true),
            4 => TreemapCreative(aspects, keepAspect, variant),
            5 => TwoPageCreative(aspects, keepAspect, variant),
            7 => HeroCreative(aspects, keepAspect, variant, "top"),
            8 => HeroCreative(aspects, keepAspect, variant, "bottom"),
            10 => HeroCreative(aspects, keepAspect, variant, variant % 2 == 0 ? "left" : "top"),
            11 => OpenCreative(aspects, keepAspect, variant),
            _ => CreativeRows(aspects, keepAspect, variant, story: false)
        };
    }

    public static List<LayoutDefinition> DefaultLayoutDefinitions()
    {
        // Capacity 320 is 10 counts times 20 presets plus 15 counts times 8 presets, the exact
        // number of entries this loop adds.
        var layouts = new List<LayoutDefinition>(320);
        for (var count = 1; count <= 25; count++)
        for (var variant = 0; variant < VariantCount(count); variant++)
        {
            // With equal set, PresetCells only reads aspects in its uneven story case, so these
            // neutral values only supply the count and the slots stay independent of any real
            // photos.
            var cells = Tile(NeutralAspects(count), equal: true, variant: variant);
            layouts.Add(new LayoutDefinition
            {
                Id = $"preset_{count}_{variant + 1:00}",
                Name = $"{count} {VariantName(variant, count)}",
                Slots = cells.Select(cell => new LayoutSlot
                {
                    X = cell.X,
                    Y = cell.Y,
                    W = cell.W,
                    H = cell.H
                }).ToList()
            });
        }
        return layouts;
    }

    public static List<Cell> Tile(IReadOnlyList<double> aspects, bool equal, int variant = 0)
    {
        var count = aspects.Count;
        if (count <= 0) return new List<Cell>();
        // Up to 25 photos, fixed presets; beyond that the variant selects one of the row counts
        // from RowCandidates.
        if (count <= 25) return PresetCells(aspects, equal, variant);

        var candidates = RowCandidates(count);
        // For 30 photos the candidates are 5, 6, 4, 7, 3, 8, 2, so variant 0 gives 5 rows and
        // variant 7 wraps back to 5.
        var rows = candidates[((variant % candidates.Count) + candidates.Count) % candidates.Count];

        // Uneven mode gives each photo a width proportional to its aspect within its row; equal
        // mode gives every cell in a row the same width.
        if (!equal) return JustifiedRows(aspects, rows);
        return BalancedGrid(count, rows);
    }

    private static List<Cell> PresetCells(IReadOnlyList<double> aspects, bool equal, int variant)
    {
        var count = aspects.Count;
        // Variants wrap modulo 20 for up to ten photos and modulo 8 above, so the same variant
        // number picks different shapes on either side of ten.
        var n = count <= 10 ? PresetsPerCount : ExtendedPresetsPerCount;
        variant = ((variant % n) + n) % n;

        // One photo gets a single rectangle from a fixed list rather than a grid.
        if (count == 1) return SinglePhotoPreset(variant);

        if (count > 10)
        {
            return variant switch
            {
                0 => BalancedGrid(count, BalancedRows(count)),
                1 => TwoPageGrid(count),
                2 => StoryBands(count),
                3 => Pad(BalancedGrid(count, BalancedRows(count)), .03),
                4 => HeroSide(count, true),
                5 => HeroBand(count, true),
                6 => Mosaic(count),
                7 => MirrorY(StoryBands(count)),
                _ => BalancedGrid(count, BalancedRows(count))
            };
        }

        // Each case number matches the PresetNames entry of the same index; rows 1 gives a single
        // row of side-by-side cells, rows count a single column.
        return variant switch
        {
            0 => BalancedGrid(count, BalancedRows(count)),
            1 => GridInRect(count, 0, 0, 1, 1, 1),
            2 => GridInRect(count, 0, 0, 1, 1, count),
            3 => HeroSide(count, true),
            4 => HeroSide(count, false),
            5 => HeroBand(count, true),
            6 => HeroBand(count, false),
            7 => Mosaic(count),
            8 => TwoPageGrid(count),
            9 => equal ? StoryBands(count) : JustifiedRows(aspects, StoryRows(count)),
            10 => Pad(BalancedGrid(count, BalancedRows(count)), .05),
            11 => Pad(GridInRect(count, 0, 0, 1, 1, 1), .045),
            12 => Pad(GridInRect(count, 0, 0, 1, 1, count), .045),
            13 => HeroSide(count, true, .66),
            14 => HeroSide(count, false, .66),
            15 => HeroBand(count, true, .64),
            16 => HeroBand(count, false, .64),
            17 => MirrorX(Mosaic(count)),
            18 => MirrorY(StoryBands(count)),
            19 => Pad(TwoPageGrid(count), .05),
            _ => BalancedGrid(count, BalancedRows(count))
        };
    }

    /// <summary>
    /// Each variant is one rectangle in slot space given as X, Y, W, H.
    /// </summary>
    private static List<Cell> SinglePhotoPreset(int variant) => variant switch
    {
        0 => new List<Cell> { new(0, 0, 1, 1) },              // Fill
        1 => new List<Cell> { new(0, 0, .5, 1) },             // Left Half
        2 => new List<Cell> { new(.5, 0, .5, 1) },            // Right Half
        3 => new List<Cell> { new(.18, 0, .64, 1) },          // Center
        4 => new List<Cell> { new(.36, 0, .28, 1) },          // Narrow Center
        5 => new List<Cell> { new(0, .12, 1, .76) },          // Letterbox
        6 => new List<Cell> { new(0, 0, 1, .62) },            // Top Slab
        7 => new List<Cell> { new(0, .38, 1, .62) },          // Bottom Slab
        8 => new List<Cell> { new(.25, 0, .5, 1) },           // Vertical
        9 => new List<Cell> { new(.15, .08, .70, .84) },      // Inset
        10 => new List<Cell> { new(.06, .06, .88, .88) },     // Margin
        11 => new List<Cell> { new(.12, .12, .76, .76) },     // Cozy
        12 => new List<Cell> { new(.20, .20, .60, .60) },     // Floating Square
        13 => new List<Cell> { new(.08, 0, .5, 1) },
        14 => new List<Cell> { new(.42, 0, .5, 1) },
        15 => new List<Cell> { new(0, .08, .62, .84) },       // Left Inset
        16 => new List<Cell> { new(.38, .08, .62, .84) },     // Right Inset
        17 => new List<Cell> { new(.10, .16, .80, .68) },     // Editorial
        18 => new List<Cell> { new(.24, .12, .52, .76) },     // Column
        19 => new List<Cell> { new(.30, .22, .40, .56) },     // Small Float
        _ => new List<Cell> { new(0, 0, 1, 1) }
    };

    /// <summary>
    /// Double modulo maps any int into 0-19, e.g. -1 becomes 19 and 21 becomes 1.
    /// </summary>
    private static int NormalizeVariant(int variant) => ((variant % PresetsPerCount) + PresetsPerCount) % PresetsPerCount;

    /// <summary>
    /// Synthetic loose aspects for preset building. Only the count drives the
    /// geometry, so neutral values keep every event's presets stable.
    /// </summary>
    private static List<double> NeutralAspects(int count)
    {
        var aspects = new List<double>(count);
        for (var i = 0; i < count; i++)
            aspects.Add(i % 3 == 1 ? .72 : i % 3 == 2 ? 1 : 1.45);
        return aspects;
    }

    /// <summary>
    /// Rows nearest to a square grid, e.g. 7 photos gives round(2.65) = 3 rows; count must be at
    /// least 1 because Math.Clamp throws when its minimum exceeds its maximum.
    /// </summary>
    private static int BalancedRows(int count) =>
        Math.Clamp((int)Math.Round(Math.Sqrt(count)), 1, count);

    /// <summary>
    /// Two rows up to four photos, three up to seven, four above; the clamp holds a single photo to
    /// one row.
    /// </summary>
    private static int StoryRows(int count) =>
        Math.Clamp(count <= 4 ? 2 : count <= 7 ? 3 : 4, 1, count);

    /// <summary>Big hero on one side with a grid of the rest alongside it.</summary>
    private static List<Cell> HeroSide(int count, bool heroLeft, double heroW = .58)
    {
        var cells = new List<Cell>(count);
        // Clamping keeps both the hero and the strip between 25% and 60% of the width. Example: 5
        // photos, hero left: hero (0, 0, .58, 1), and the other 4 form a 2x2 grid in x .58-1, each
        // cell .21 by .5.
        heroW = Math.Clamp(heroW, .4, .75);
        var stripW = 1 - heroW;
        cells.Add(heroLeft ? new Cell(0, 0, heroW, 1) : new Cell(stripW, 0, heroW, 1));
        var x0 = heroLeft ? heroW : 0;
        cells.AddRange(GridInRect(count - 1, x0, 0, stripW, 1, BalancedRows(count - 1)));
        return cells;
    }

    /// <summary>Wide hero band on one edge with a row of the rest beside it.</summary>
    private static List<Cell> HeroBand(int count, bool heroTop, double heroH = .58)
    {
        var cells = new List<Cell>(count);
        heroH = Math.Clamp(heroH, .4, .75);
        var stripH = 1 - heroH;
        cells.Add(heroTop ? new Cell(0, 0, 1, heroH) : new Cell(0, stripH, 1, heroH));
        var y0 = heroTop ? heroH : 0;
        // The remaining photos form one row under or over the hero, e.g. 4 photos with heroH .64
        // leave 3 cells of width 1/3 and height .36.
        cells.AddRange(GridInRect(count - 1, 0, y0, 1, stripH, 1));
        return cells;
    }

    /// <summary>Insets cells from their slots by a fraction of each side.</summary>
    private static List<Cell> Pad(IReadOnlyList<Cell> cells, double p)
    {
        // The clamped fraction is halved per side, and each inset is capped at 45% of that
        // dimension so a cell keeps at least 10% of its size. Example: p .05 on a cell of width .5
        // insets .025 per side, leaving .45.
        var half = Math.Clamp(p, 0, .3) / 2;
        var result = new List<Cell>(cells.Count);
        foreach (var cell in cells)
        {
            var insetX = Math.Min(half, cell.W * .45);
            var insetY = Math.Min(half, cell.H * .45);
            result.Add(new Cell(cell.X + insetX, cell.Y + insetY, cell.W - 2 * insetX, cell.H - 2 * insetY));
        }
        return result;
    }

    /// <summary>
    /// Flips each cell left to right while keeping list order, so slot i stays the same photo but
    /// moves to the other side.
    /// </summary>
    private static List<Cell> MirrorX(IReadOnlyList<Cell> cells) =>
        cells.Select(c => new Cell(1 - c.X - c.W, c.Y, c.W, c.H)).ToList();

    private static List<Cell> MirrorY(IReadOnlyList<Cell> cells) =>
        cells.Select(c => new Cell(c.X, 1 - c.Y - c.H, c.W, c.H)).ToList();

    private static List<Cell> Mosaic(int count)
    {
        // Three or fewer photos cannot fill the upper-right block and lower band, so they fall
        // back to a side hero.
        if (count <= 3) return HeroSide(count, true, .58);
        var cells = new List<Cell>(count) { new(0, 0, .58, .62) };
        var remaining = count - 1;
        // The upper-right block takes the larger half of the remaining photos in up to two rows
        // and the bottom band takes the rest in one row. Example: 6 photos leave 5, so 3 go top as
        // rows [2, 1] and 2 go bottom.
        var top = Math.Clamp((remaining + 1) / 2, 1, remaining);
        var bottom = remaining - top;
        cells.AddRange(GridInRect(top, .58, 0, .42, .62, Math.Min(2, top)));
        if (bottom > 0) cells.AddRange(GridInRect(bottom, 0, .62, 1, .38, 1));
        return cells;
    }

    private static List<Cell> TwoPageGrid(int count)
    {
        // The left page gets the larger half, e.g. 5 photos split 3 and 2, and each page is its
        // own balanced grid.
        var left = (count + 1) / 2;
        var right = count - left;
        var cells = GridInRect(left, 0, 0, .5, 1, BalancedRows(left));
        if (right > 0) cells.AddRange(GridInRect(right, .5, 0, .5, 1, BalancedRows(right)));
        return cells;
    }

    private static List<Cell> StoryBands(int count)
    {
        var rows = StoryRows(count);
        // Extra photos land in the last rows because row >= rows - extra, e.g. 9 photos in 4 rows
        // gives [2, 2, 2, 3].
        var baseCount = count / rows;
        var extra = count % rows;
        var cells = new List<Cell>(count);
        double y = 0;
        for (var row = 0; row < rows; row++)
        {
            var rowCount = baseCount + (row >= rows - extra ? 1 : 0);
            // The first band is .42 tall and the rest share .58 equally; with one row the divisor
            // is zero, and the next line replaces that result with full height.
            var height = row == 0 && rows > 1 ? .42 : ((1 - .42) / (rows - 1));
            if (rows == 1) height = 1;
            // Alternating the start keeps wide cells from stacking in the same columns on adjacent
            // bands.
            var startWide = row % 2 == 0;
            cells.AddRange(SplitBand(rowCount, y, height, startWide));
            y += height;
        }
        return cells;
    }

    private static List<Cell> SplitBand(int count, double y, double h, bool startWide)
    {
        if (count <= 0) return new List<Cell>();
        if (count == 1) return new List<Cell> { new(0, y, 1, h) };
        var weights = new double[count];
        for (var i = 0; i < count; i++)
            weights[i] = i % 2 == 0 == startWide ? 1.35 : .9;
        var total = weights.Sum();
        var cells = new List<Cell>(count);
        double x = 0;
        for (var i = 0; i < count; i++)
        {
            var w = weights[i] / total;
            cells.Add(new Cell(x, y, w, h));
            x += w;
        }
        return cells;
    }

    private static List<Cell> GridInRect(int count, double x, double y, double w, double h, int rows)
    {
        if (count <= 0) return new List<Cell>();
        // Rows are clamped to the count so no row is empty, and Distribute gives extra cells to
        // the first rows, e.g. 5 cells in 2 rows gives [3, 2]; rows share the height equally and
        // cells share their row's width equally.
        rows = Math.Clamp(rows, 1, count);
        var counts = Distribute(count, rows, 0);
        var rowH = h / rows;
        var result = new List<Cell>(count);
        double rowY = y;
        for (var row = 0; row < rows; row++)
        {
            var columns = counts[row];
            var columnW = w / columns;
            for (var index = 0; index < columns; index++)
                result.Add(new Cell(x + index * columnW, rowY, columnW, rowH));
            rowY += rowH;
        }
        return result;
    }

    private static List<Cell> SmallCreative(IReadOnlyList<double> aspects, bool keepAspect, int variant)
    {
        if (aspects.Count == 2)
        {
            // Two photos sit side by side except when variant % 3 is 1, which stacks them; the
            // first share is clamped to .36-.64 so neither photo shrinks below about a third.
            var beside = variant % 3 != 1;
            var weights = CreativeWeights(aspects, keepAspect, variant);
            var first = weights[0] / (weights[0] + weights[1]);
            first = Math.Clamp(first, .36, .64);
            return beside
                ? new List<Cell> { new(0, 0, first, 1), new(first, 0, 1 - first, 1) }
                : new List<Cell> { new(0, 0, 1, first), new(0, first, 1, 1 - first) };
        }
        // Three photos use a hero on even variants, left when variant % 4 is 0 and top otherwise,
        // and story rows on odd variants.
        return variant % 2 == 0
            ? HeroCreative(aspects, keepAspect, variant, variant % 4 == 0 ? "left" : "top")
            : CreativeRows(aspects, keepAspect, variant, true);
    }

    private static List<Cell> CreativeRows(IReadOnlyList<double> aspects, bool keepAspect, int variant, bool story)
    {
        var count = aspects.Count;
        // Story mode uses 2, 3 or 4 rows by count; otherwise the square root is nudged by -.35, 0
        // or +.35 by variant % 3. Example: 10 photos, variant 2: 3.16 + .35 rounds to 4 rows,
        // while variant 0 rounds 2.81 to 3. Aspects must be non-empty, or Math.Clamp throws.
        var rows = story
            ? Math.Clamp(count <= 5 ? 2 : count <= 9 ? 3 : 4, 1, count)
            : Math.Clamp((int)Math.Round(Math.Sqrt(count) + ((variant % 3) - 1) * .35), 1, count);
        var counts = Distribute(count, rows, variant);
        var heights = new double[rows];
        for (var row = 0; row < rows; row++)
        {
            // The rhythm offsets each row's height by -.09 to +.09 in steps of .045, and a story
            // layout's first row weighs 1.22; weights are then normalized so the rows fill the
            // full height.
            var rhythm = ((variant + row * 2) % 5 - 2) * .045;
            heights[row] = story && row == 0 ? 1.22 : 1 + rhythm;
        }
        var heightTotal = heights.Sum();
        var cells = new List<Cell>(count);
        double y = 0;
        var index = 0;
        for (var row = 0; row < rows; row++)
        {
            var h = heights[row] / heightTotal;
            // Photos are consumed in order, so cell order matches aspect order across rows.
            var band = aspects.Skip(index).Take(counts[row]).ToList();
            cells.AddRange(SplitCreativeBand(band, y, h, keepAspect, variant + row));
            index += counts[row];
            y += h;
        }
        return cells;
    }

    private static List<Cell> HeroCreative(IReadOnlyList<double> aspects, bool keepAspect, int variant, string side)
    {
        var count = aspects.Count;
        // Pre-filled with zeroed cells so the hero and the rest can be written by index.
        var cells = Enumerable.Repeat(default(Cell), count).ToList();
        // Variant % 4 gives hero sizes .5, .535, .57 or .605, all inside the clamp.
        var heroSize = Math.Clamp(.5 + (variant % 4) * .035, .5, .62);
        Cell hero, rest;
        switch (side)
        {
            case "right":
                hero = new Cell(1 - heroSize, 0, heroSize, 1);
                rest = new Cell(0, 0, 1 - heroSize, 1);
                break;
            case "top":
                hero = new Cell(0, 0, 1, heroSize);
                rest = new Cell(0, heroSize, 1, 1 - heroSize);
                break;
            case "bottom":
                hero = new Cell(0, 1 - heroSize, 1, heroSize);
                rest = new Cell(0, 0, 1, 1 - heroSize);
                break;
            default:
                hero = new Cell(0, 0, heroSize, 1);
                rest = new Cell(heroSize, 0, 1 - heroSize, 1);
                break;
        }
        cells[0] = hero;
        // The remaining photos are laid out in unit space as story rows when there are at most
        // eight photos in total, then scaled into the leftover rectangle by InRect.
        var restCells = CreativeRows(aspects.Skip(1).ToList(), keepAspect, variant + 1, story: count <= 8);
        for (var i = 0; i < restCells.Count; i++)
            cells[i + 1] = InRect(restCells[i], rest);
        return cells;
    }

    private static List<Cell> TwoPageCreative(IReadOnlyList<double> aspects, bool keepAspect, int variant)
    {
        var count = aspects.Count;
        // Odd variants move one more photo to the left page, e.g. 5 photos with variant 5 gives (5
        // + 1) / 2 = 3 left and 2 right; the clamp leaves at least one photo per page.
        var left = Math.Clamp((count + (variant % 2)) / 2, 1, count - 1);
        var leftCells = CreativeRows(aspects.Take(left).ToList(), keepAspect, variant + 1, false);
        var rightCells = CreativeRows(aspects.Skip(left).ToList(), keepAspect, variant + 2, false);
        return leftCells.Select(c => InRect(c, new Cell(0, 0, .5, 1)))
            .Concat(rightCells.Select(c => InRect(c, new Cell(.5, 0, .5, 1))))
            .ToList();
    }

    private static List<Cell> OpenCreative(IReadOnlyList<double> aspects, bool keepAspect, int variant)
    {
        // Small sets get a wider margin, .055 per side instead of .025, before the layout is
        // shrunk inside it.
        var gap = aspects.Count <= 6 ? .055 : .025;
        var generated = variant % 2 == 0
            ? TreemapCreative(aspects, keepAspect, variant)
            : CreativeRows(aspects, keepAspect, variant, false);
        var rect = new Cell(gap, gap, 1 - gap * 2, 1 - gap * 2);
        return generated.Select(cell => InRect(cell, rect)).ToList();
    }

    private static List<Cell> TreemapCreative(IReadOnlyList<double> aspects, bool keepAspect, int variant)
    {
        // Photo ids are split recursively in their original order, alternating vertical and
        // horizontal cuts, and each leaf writes its rectangle back at its own index.
        var result = Enumerable.Repeat(default(Cell), aspects.Count).ToList();
        var ids = Enumerable.Range(0, aspects.Count).ToList();
        Split(ids, new Cell(0, 0, 1, 1), variant % 2 == 0);
        return result;

        void Split(IReadOnlyList<int> ids, Cell rect, bool horizontal)
        {
            if (ids.Count == 0) return;
            if (ids.Count == 1) { result[ids[0]] = rect; return; }
            // Weights are seeded with variant + id, so a photo keeps the same weight at every
            // recursion level.
            var weights = ids.Select(id => CreativeWeight(aspects[id], keepAspect, variant + id)).ToList();
            var total = weights.Sum();
            var target = total / 2;
            var take = 1;
            var acc = 0d;
            // The prefix grows until adding the next weight would pass half the total, keeps at
            // least one id, and stops one short of the end so the second group is never empty.
            // Example: weights [1, 1, 1] give take 1 and a ratio of 1/3.
            for (var i = 0; i < weights.Count - 1; i++)
            {
                if (acc + weights[i] > target && i > 0) break;
                acc += weights[i];
                take = i + 1;
            }
            var a = ids.Take(take).ToList();
            var b = ids.Skip(take).ToList();
            // The split ratio is clamped to .25-.75, so areas follow the weights only loosely.
            var ratio = Math.Clamp(acc / total, .25, .75);
            if (horizontal)
            {
                Split(a, new Cell(rect.X, rect.Y, rect.W * ratio, rect.H), !horizontal);
                Split(b, new Cell(rect.X + rect.W * ratio, rect.Y, rect.W * (1 - ratio), rect.H), !horizontal);
            }
            else
            {
                Split(a, new Cell(rect.X, rect.Y, rect.W, rect.H * ratio), !horizontal);
                Split(b, new Cell(rect.X, rect.Y + rect.H * ratio, rect.W, rect.H * (1 - ratio)), !horizontal);
            }
        }
    }

    private static List<Cell> SplitCreativeBand(IReadOnlyList<double> aspects, double y, double h, bool keepAspect, int variant)
    {
        // Cell widths are the normalized weights, so a band always fills the full width from x 0
        // to 1.
        var weights = CreativeWeights(aspects, keepAspect, variant);
        var total = weights.Sum();
        double x = 0;
        var cells = new List<Cell>(aspects.Count);
        for (var i = 0; i < aspects.Count; i++)
        {
            var w = weights[i] / total;
            cells.Add(new Cell(x, y, w, h));
            x += w;
        }
        return cells;
    }

    private static List<double> CreativeWeights(IReadOnlyList<double> aspects, bool keepAspect, int variant)
    {
        var weights = new List<double>(aspects.Count);
        for (var i = 0; i < aspects.Count; i++)
            weights.Add(CreativeWeight(aspects[i], keepAspect, variant + i));
        return weights;
    }

    private static double CreativeWeight(double aspect, bool keepAspect, int seed)
    {
        // For non-negative seeds, (seed * 37) % 9 - 4 runs from -4 to 4, giving a jitter from .86
        // to 1.14; seed 1 gives 37 % 9 = 1, so 1 - 3 * .035 = .895.
        var jitter = 1 + (((seed * 37) % 9) - 4) * .035;
        if (!keepAspect) return Math.Clamp(jitter, .72, 1.32);
        // Square root keeps meaningful proportion differences without letting
        // wide panoramas consume an entire page.
        return Math.Clamp(Math.Sqrt(Math.Clamp(aspect, .3, 3)) * jitter, .55, 1.75);
    }

    private static List<int> Distribute(int count, int groups, int variant)
    {
        groups = Math.Clamp(groups, 1, count);
        var counts = Enumerable.Repeat(count / groups, groups).ToList();
        var extra = count % groups;
        // Leftover items start at group variant % groups and wrap, e.g. 7 items in 3 groups with
        // variant 1 gives [2, 3, 2].
        for (var i = 0; i < extra; i++) counts[(i + variant) % groups]++;
        return counts;
    }

    /// <summary>
    /// Maps a unit-space cell into rect by scaling and offsetting, so whole layouts can be nested
    /// inside heroes, pages or margins.
    /// </summary>
    private static Cell InRect(Cell cell, Cell rect) =>
        new(rect.X + cell.X * rect.W, rect.Y + cell.Y * rect.H, cell.W * rect.W, cell.H * rect.H);

    /// <summary>The balanced row count plus its near neighbours.</summary>
    private static List<int> RowCandidates(int count)
    {
        var n = Math.Max(1, count);
        var balanced = Math.Clamp((int)Math.Round(Math.Sqrt(n)), 1, n);
        var candidates = new List<int>();
        // The order 0, +1, -1, ... makes variant 0 the balanced row count; 26 photos round sqrt
        // 5.1 to 5 and yield 5, 6, 4, 7, 3, 8, 2.
        foreach (var offset in new[] { 0, 1, -1, 2, -2, 3, -3 })
        {
            var c = balanced + offset;
            if (c >= 1 && c <= n && !candidates.Contains(c)) candidates.Add(c);
        }
        return candidates;
    }

    /// <summary>`count` cells spread evenly over `rows` full-width rows.</summary>
    private static List<Cell> BalancedGrid(int count, int rows) => GridInRect(count, 0, 0, 1, 1, rows);

    /// <summary>Equal-height rows where each row's cells share its total width by photo aspect.</summary>
    private static List<Cell> JustifiedRows(IReadOnlyList<double> aspects, int rows)
    {
        var n = aspects.Count;
        rows = Math.Clamp(rows, 1, n);
        var counts = Distribute(n, rows, 0);
        var rowH = 1.0 / rows;
        var cells = new List<Cell>(n);
        int index = 0;
        double y = 0;
        for (var row = 0; row < rows; row++)
        {
            var columns = counts[row];
            double sum = 0;
            // Aspects below .05 are raised to .05 so a zero or negative value cannot give a zero
            // or negative width; a row with aspects 1.5 and 1 gets widths .6 and .4 at equal
            // heights.
            for (var i = 0; i < columns; i++) sum += Math.Max(.05, aspects[index + i]);
            double x = 0;
            for (var i = 0; i < columns; i++)
            {
                var w = Math.Max(.05, aspects[index + i]) / sum;
                cells.Add(new Cell(x, y, w, rowH));
                x += w;
            }
            index += columns;
            y += rowH;
        }
        return cells;
    }

    /// <summary>A cell in 0-1 slot space.</summary>
    public readonly record struct Cell(double X, double Y, double W, double H);
}
