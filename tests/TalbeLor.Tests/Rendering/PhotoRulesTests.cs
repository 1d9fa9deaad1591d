/*
 * Checks two photo rules: FoldGuard's face-on-fold check and crop nudge for a box in a 200 mm wide
 * spread, and PhotoMetadataReader on JPEGs built by Samples with EXIF and XMP segments.
 */
using TalbeLor.Core.Models;
using TalbeLor.Rendering;
using Xunit;

namespace TalbeLor.Tests.Rendering;

public class PhotoRulesTests
{
    /// <summary>A face on the fold is flagged, and the nudge slides the crop until it sits
    /// past the keep-out band; only the crop moves.</summary>
    [Fact]
    public void The_fold_guard_nudges_a_face_off_the_fold()
    {
        var photo = new PhotoAsset { WidthPx = 800, HeightPx = 400, FocusX = 0.5, FocusY = 0.5 };
        var box = new PhotoBox { XMm = 80, YMm = 10, WidthMm = 40, HeightMm = 40 };
        // The box spans 80 to 120 mm, and the focus at 0.5 puts the face at 100 mm, the middle of
        // 200, so it is at risk.
        Assert.True(FoldGuard.FaceAtRisk(200, box, photo));

        Assert.True(FoldGuard.NudgeClear(200, box, photo));
        // Only OffsetX moves, to 0.65 once rounded; OffsetY stays 0 and Zoom stays 1.
        Assert.Equal((0.65, 0.0, 1.0), (Math.Round(box.Crop.OffsetX, 6), box.Crop.OffsetY, box.Crop.Zoom));
        Assert.Equal((0.5, 80.0), (photo.FocusX, box.XMm));
        Assert.False(FoldGuard.FaceAtRisk(200, box, photo));
        // Once the face is clear, a second nudge changes nothing and returns false.
        Assert.False(FoldGuard.NudgeClear(200, box, photo));

        // At 10 to 50 mm the box is well away from the middle.
        var aside = new PhotoBox { XMm = 10, WidthMm = 40, HeightMm = 40 };
        Assert.False(FoldGuard.FaceAtRisk(200, aside, photo));
        // With no focus set on the photo, the same box at 80 mm is not nudged and the call returns
        // false.
        Assert.False(FoldGuard.NudgeClear(200, new PhotoBox { XMm = 80, WidthMm = 40, HeightMm = 40 }, new PhotoAsset { WidthPx = 800, HeightPx = 400 }));
    }

    /// <summary>The date taken, the rating and the colour label, with the size turned upright.</summary>
    [Fact]
    public void Photo_metadata_reads_date_rating_label_and_upright_size()
    {
        using var samples = new Samples();
        var meta = PhotoMetadataReader.Read(samples.Photo("meta.jpg", 40, 20, Samples.Red, null,
            Samples.Exif(6, "2021:06:05 14:30:00"), Samples.Xmp("4", "green")))!;
        // EXIF orientation 6 turns the 40 × 20 pixel image into an upright 20 × 40, hence
        // portrait.
        Assert.Equal((20, 40, 6, "portrait"), (meta.UprightWidth, meta.UprightHeight, meta.ExifOrientation, meta.Orientation));
        Assert.Equal(new DateTime(2021, 6, 5, 14, 30, 0), meta.DateTaken);
        Assert.Equal((4, "Green"), (meta.Rating, meta.ColorLabel));

        var odd = PhotoMetadataReader.Read(samples.Photo("odd.jpg", 30, 30, Samples.Red, null, Samples.Xmp("7", "pink")))!;
        // A rating of 7 comes back as 5 and the label pink as null. With no EXIF there is no date,
        // and the 30 × 30 square counts as landscape.
        Assert.Equal((5, null, null, "landscape"), (odd.Rating, odd.ColorLabel, odd.DateTaken, odd.Orientation));
        File.WriteAllText(Path.Combine(samples.Dir, "note.jpg"), "not a photo");
        // A file named .jpg but holding text yields null rather than throwing.
        Assert.Null(PhotoMetadataReader.Read(Path.Combine(samples.Dir, "note.jpg")));
    }
}
