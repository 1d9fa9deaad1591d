namespace TalbeLor.Services;

/// <summary>One monitor's area in virtual-desktop pixel coordinates.</summary>
public sealed record ScreenArea(int X, int Y, int Width, int Height, double Scaling, bool IsPrimary)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
}

/// <summary>A persisted window placement; null fields mean "no remembered value".</summary>
public sealed record RememberedPlacement(double? X, double? Y, double? Width, double? Height, bool Maximized);

/// <summary>A resolved placement ready to apply to a window.</summary>
public sealed record FittedPlacement(int X, int Y, double Width, double Height, bool Maximized);

/// <summary>
/// Decides where a window opens: restores the saved placement when its corner is still on
/// a connected monitor, otherwise centers it on the primary monitor — and always clamps the
/// size to the target area, so a window that no longer fits a smaller screen can never open
/// larger than it.
/// </summary>
public static class WindowPlacement
{
    public static FittedPlacement Fit(
        IReadOnlyList<ScreenArea> screens,
        RememberedPlacement remembered,
        double defaultWidth,
        double defaultHeight,
        double minWidth = 0,
        double minHeight = 0)
    {
        if (screens.Count == 0)
        {
            return new FittedPlacement(
                (int)(remembered.X ?? 0),
                (int)(remembered.Y ?? 0),
                remembered.Width ?? defaultWidth,
                remembered.Height ?? defaultHeight,
                remembered.Maximized);
        }

        ScreenArea? match = null;
        if (remembered.X is { } rx && remembered.Y is { } ry)
        {
            // The probe point lies 40 and 20 pixels inside the saved corner, so the window is only
            // restored when some of it would stay visible on that monitor.
            match = screens.FirstOrDefault(s => s.Contains((int)rx + 40, (int)ry + 20));
        }

        var screen = match ?? screens.FirstOrDefault(s => s.IsPrimary) ?? screens[0];

        // Sizes are in scaled units while screen bounds are pixels; a zero or negative scaling is
        // treated as 1.
        var scale = screen.Scaling <= 0 ? 1.0 : screen.Scaling;
        var areaWidth = screen.Width / scale;
        var areaHeight = screen.Height / scale;

        // The minimum is itself capped at the area, so the area limit wins, e.g. width 1600 on a
        // 2560-pixel screen at scaling 2 gives 1280.
        var width = Math.Min(Math.Max(remembered.Width ?? defaultWidth, Math.Min(minWidth, areaWidth)), areaWidth);
        var height = Math.Min(Math.Max(remembered.Height ?? defaultHeight, Math.Min(minHeight, areaHeight)), areaHeight);

        var pixelWidth = (int)Math.Round(width * scale);
        var pixelHeight = (int)Math.Round(height * scale);

        int x;
        int y;
        if (match is not null && remembered.X is { } rxv && remembered.Y is { } ryv)
        {
            // Math.Max keeps the upper bound at or above the lower one, since Clamp throws when
            // max is below min.
            x = Math.Clamp((int)rxv, screen.X, Math.Max(screen.X, screen.Right - pixelWidth));
            y = Math.Clamp((int)ryv, screen.Y, Math.Max(screen.Y, screen.Bottom - pixelHeight));
        }
        else
        {
            // Centered on the target monitor.
            x = screen.X + Math.Max(0, (screen.Width - pixelWidth) / 2);
            // A window as large as the screen starts at its top-left corner instead of a negative
            // offset.
            y = screen.Y + Math.Max(0, (screen.Height - pixelHeight) / 2);
        }

        return new FittedPlacement(x, y, width, height, remembered.Maximized);
    }
}
