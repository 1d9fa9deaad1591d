/*
 * Checks that PhotoFingerprint.Of gives a 16-character lowercase hex print that
 * AlbumIdentity.SameAlbum matches across resizing and re-encoding, but not across a picture with
 * its light and dark bands swapped, and that it gives null for bytes that are not a picture.
 */
using SkiaSharp;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Controls;
using Xunit;

namespace TalbeLor.Tests.Desktop;

public class PhotoFingerprintTests
{
    [Fact]
    public void APhotoResizedAndSavedAgain_IsStillTheSamePhoto_AnotherIsNot()
    {
        var original = Picture(1200, 800, 0, SKEncodedImageFormat.Jpeg, 92);
        var print = PhotoFingerprint.Of(original)!;
        Assert.Matches("^[0-9a-f]{16}$", print);

        // The same bands at a quarter of the size, saved as JPEG at quality 60, still count as the
        // same photo.
        Assert.True(AlbumIdentity.SameAlbum([print], [PhotoFingerprint.Of(Picture(300, 200, 0, SKEncodedImageFormat.Jpeg, 60))!]));
        // Same size, but flip 1 swaps the band colours and the file is PNG; the prints no longer
        // match.
        Assert.False(AlbumIdentity.SameAlbum([print], [PhotoFingerprint.Of(Picture(1200, 800, 1, SKEncodedImageFormat.Png, 100))!]));
        Assert.Null(PhotoFingerprint.Of("not a picture"u8.ToArray()));
    }

    /// <summary>A picture with light and dark bands; <paramref name="flip"/> 1 turns them the other way.</summary>
    private static byte[] Picture(int width, int height, int flip, SKEncodedImageFormat format, int quality)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            for (int band = 0; band < 9; band++)
            {
                // With flip 0, even bands are light; flip 1 makes odd bands light.
                using var paint = new SKPaint { Color = (band + flip) % 2 == 0 ? new SKColor(230, 200, 160) : new SKColor(40, 60, 90) };
                // Each band is one ninth of the width plus one pixel, so neighbours overlap, and
                // it is (band+1)/10 of the height tall: at 1200×800, band 0 is about 134 wide and
                // 80 high, band 8 starts near x 1067 and is 720 high.
                canvas.DrawRect(band * width / 9f, 0, width / 9f + 1, height * (band + 1) / 10f, paint);
            }
        }
        using var data = bitmap.Encode(format, quality);
        return data.ToArray();
    }
}
