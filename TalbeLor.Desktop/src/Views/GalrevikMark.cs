using System;
using Avalonia.Platform;
using SkiaSharp;
using TalbeLor.Desktop.Services;

namespace TalbeLor.Desktop.Views;

/// <summary>The GALREVIK logo that a signed social picture carries beside its line.</summary>
public static class GalrevikMark
{
    private static readonly Lazy<SKBitmap?> Mark = new(Load);

    /// <summary>The light logo (the signature sits on a dark pill), or null when it can't be read —
    /// the picture is then signed with the line alone.</summary>
    public static SKBitmap? Bitmap => Mark.Value;

    private static SKBitmap? Load()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://GALREVIK/Assets/logoprogram.png"));
            return SKBitmap.Decode(stream);
        }
        catch (Exception ex)
        {
            Log.Error("GALREVIK mark", ex);
            return null;
        }
    }
}
