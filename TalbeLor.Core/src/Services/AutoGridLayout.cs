using System.Collections.Generic;
using TalbeLor.Core.Models;

namespace TalbeLor.Core.Services;

/// <summary>
/// Auto layout: how a batch of photos is arranged into a collage when no human is doing the
/// composition.
///
/// The algorithm here is <strong>deterministic given the count</strong> — the same photo count
/// lands in the same cells every time. Slots are on a unit canvas (top-left origin, normalized 0..1 so
/// any canvas size scales the same).
/// </summary>
public static class AutoGridLayout
{
    /// <summary>The smallest photo count a layout is generated for.</summary>
    public const int MinPhotos = 1;
    /// <summary>The size grid the auto layout is designed around.</summary>
    public const int MaxPhotos = 25;
    /// <summary>No collage is built from more than this; larger counts are clamped.</summary>
    public const int AbsoluteMaxPhotos = 100;

    /// <summary>
    /// Lay out <paramref name="count"/> slots (clamped to [<see cref="MinPhotos"/>,
    /// <see cref="AbsoluteMaxPhotos"/>]) on a near-square grid.
    /// </summary>
    /// <remarks>
    /// <para>Approach: use <c>rows = round(√count)</c> rows of equal height <c>1 / rows</c>. Each row gets
    /// <c>count / rows</c> cells, and the first <c>count mod rows</c> rows get one extra cell. Cells in a
    /// row split its width evenly.</para>
    /// </remarks>
    public static List<LayoutSlot> Generate(int count)
    {
        // Counts below 1 still yield a single full-canvas slot. Counts above 100 are cut to 100
        // slots, so the result can be shorter than requested.
        count = System.Math.Clamp(count, MinPhotos, AbsoluteMaxPhotos);
        // Rounding the square root keeps the grid near-square. For example, 7 gives √7 ≈ 2.65,
        // which rounds to 3 rows of 3, 2 and 2 cells, while 10 gives 3 rows of 4, 3 and 3.
        int rows = System.Math.Max(1, (int)System.Math.Round(System.Math.Sqrt(count)));
        // Because rows ≤ √count rounded, every row gets at least 1 cell, so rw never divides by
        // zero.
        int perRow = count / rows;       // cells in every row
        int extras = count % rows;       // remainder cells: one extra in each of the first `extras` rows
        var slots = new List<LayoutSlot>(count);
        double h = 1.0 / rows;
        for (int r = 0; r < rows; r++)
        {
        // Rows differ by at most one cell, and the wider rows sit at the top.
        int cellsInRow = perRow + (r < extras ? 1 : 0);
        double rw = 1.0 / cellsInRow;
        for (int c = 0; c < cellsInRow; c++)
        {
        // Slots are appended row by row, left to right, so the list order is reading order on the
        // canvas.
        slots.Add(new LayoutSlot { X = c * rw, Y = r * h, W = rw, H = h });
        }
        }
        return slots;
    }
}
