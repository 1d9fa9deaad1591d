/*
 * Tests of SpreadRenderer and the helpers it uses: the preview photo cache, ImageFitService's crop
 * window, the EXIF-aware photo loader, the ICC profile writer and file-name fitting. Most tests
 * start from Samples.Album, whose 100 × 80 mm pages at 100 DPI give worked pixel positions. The
 * print path (Render) is checked at export DPI. The preview path (RenderPreview) is checked at a
 * 400 px width, which is 2 px per mm across the 200 mm spread. Its flags are switched one at a
 * time.
 */
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;
using Xunit;

namespace TalbeLor.Tests.Rendering;

public class SpreadRendererTests
{
    /// <summary>Print resolution renders the export's file; the other modes a screen picture,
    /// with or without the (veiled) bleed, at the DPI the preview reports.</summary>
    [Fact]
    public void Print_preview_shows_the_print_file_or_a_screen_picture()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        var spread = project.Spreads[0];
        var warnings = new List<string>();
        // Without bleed the 200 × 80 mm spread at 100 DPI is 200 / 25.4 × 100 ≈ 787 by 80 / 25.4 ×
        // 100 ≈ 315 px.
        using (var print = new SpreadRenderer(null).Render(project, spread,
            new ExportOptions { IncludeBleed = false, ColorSpace = ExportColorSpace.Srgb }, warnings))
            Assert.Equal((787, 315), (print.Width, print.Height));
        Assert.Empty(warnings);

        using var cache = new PreviewPhotoCache(300);
        var renderer = new SpreadRenderer(cache);
        using var trimmed = renderer.RenderPreview(project, spread, 400, new ExportOptions(), null, false, false, false);
        using var whole = renderer.RenderPreview(project, spread, 400, new ExportOptions(), null, true, false, false);
        // 400 px over 200 mm is 2 px/mm, so 80 mm gives 160 px. With the 3 mm bleed on each side,
        // 206 × 86 mm gives 412 × 172 px.
        Assert.Equal((400, 160), (trimmed.Width, trimmed.Height));
        Assert.Equal((412, 172), (whole.Width, whole.Height));
        // The preview reports 400 px / (200 mm / 25.4) ≈ 50.8, rounded to 51 DPI.
        Assert.Equal(51, SpreadRenderer.PreviewDpi(project.Album, 400));
        Assert.True(cache.Contains(project.Photos[0].Path));
        // The photo box spans 20..140 × 20..110 px in the trimmed preview; (80, 65) is its centre.
        Samples.Near(Samples.Red, trimmed.GetPixel(80, 65));
        // In the bled preview everything shifts by 6 px, so x = 306 is 150 mm into the spread, on
        // the blue background of the right page.
        Samples.Near(Samples.Blue, whole.GetPixel(306, 80));
        // The bleed is veiled, lighter than the page beside it.
        Assert.True(whole.GetPixel(2, 80).Red > Samples.Blue.Red + 40);

        // A load past the budget evicts a photo still being drawn; it lasts until its lease ends.
        using var small = new PreviewPhotoCache(300, 1);
        // The held lease keeps the red photo's bitmap alive while the blue load pushes the
        // one-slot cache past its budget.
        var held = small.Load(project.Photos[0].Path, SKColorSpace.CreateSrgb());
        small.Load(samples.Photo("blue.jpg", 60, 40, Samples.Blue), SKColorSpace.CreateSrgb()).Dispose();
        var photo = held.Bitmap!;
        Assert.NotEqual(IntPtr.Zero, photo.Handle);
        Samples.Near(Samples.Red, photo.GetPixel(150, 100));
        // Ending the lease frees the evicted bitmap, so its native handle drops to zero.
        held.Dispose();
        Assert.Equal(IntPtr.Zero, photo.Handle);
    }

    [Fact]
    public void Preview_flags_choose_what_is_drawn()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        var spread = project.Spreads[0];
        // In the bled preview the empty box starts at (110 + 3) × 2 = 226 px. The text starts at y
        // = (50 + 3) × 2 = 106 px, inside the window that Dark counts.
        spread.Items.Add(new PhotoBox { Id = "empty", XMm = 110, YMm = 10, WidthMm = 40, HeightMm = 30 });
        spread.Texts.Add(new TextItem { Id = "t", Text = "WWW", XMm = 110, YMm = 50, FontSizePt = 40, ColorHex = "#000000", Alignment = "left" });
        var renderer = new SpreadRenderer(null);
        SKBitmap Preview(bool gridLines = true, bool stampLabels = true, bool coreOnly = false, bool solidBleed = false, bool advanced = false) =>
            renderer.RenderPreview(project, spread, 400, null, null, true, solidBleed, coreOnly, gridLines, stampLabels, advanced);
        static int Dark(SKBitmap b) => Enumerable.Range(226, 60).Sum(x => Enumerable.Range(106, 40).Count(y => b.GetPixel(x, y) is { Alpha: > 200, Red: < 60, Blue: < 60 }));

        using var plain = Preview();
        // (266, 56) is at 130 × 25 mm, inside the empty box. With grid lines on, it is drawn in
        // the light placeholder colour; with them off, the blue background shows through.
        Samples.Near(new SKColor(0xEC, 0xEA, 0xE5), plain.GetPixel(266, 56), 2);
        Assert.True(Dark(plain) > 100);
        using (var noGrid = Preview(gridLines: false)) Samples.Near(Samples.Blue, noGrid.GetPixel(266, 56));
        using (var noText = Preview(stampLabels: false)) Assert.Equal(0, Dark(noText));
        using (var core = Preview(coreOnly: true))
        {
            // Core-only drops the background, so a right-page point (147 × 47 mm) is transparent,
            // while the photo at 40 × 32.5 mm still draws.
            Assert.Equal(0, core.GetPixel(300, 100).Alpha);
            Samples.Near(Samples.Red, core.GetPixel(86, 71));
            Assert.Equal(0, Dark(core));
        }
        using (var solid = Preview(solidBleed: true)) Samples.Near(Samples.Blue, solid.GetPixel(2, 80));
        // The advanced view rules the fold over the design.
        using (var advanced = Preview(advanced: true)) Assert.NotEqual(plain.GetPixel(206, 150), advanced.GetPixel(206, 150));
        Assert.Throws<ArgumentOutOfRangeException>(() => renderer.RenderPreview(project, spread, 0));
    }

    /// <summary>Backgrounds: one fill for the spread, or one per page; solid, gradient or photo.</summary>
    [Fact]
    public void Backgrounds_fill_the_spread_or_each_page()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        var spread = project.Spreads[0];
        spread.Items.Clear();
        var background = spread.Background;
        background.Left = new PageFill { Kind = "photo", PhotoId = "p1" };
        background.Right = new PageFill { Kind = "gradient", Color1 = "#FFFFFF", Color2 = "#000000", Angle = 0 };
        var renderer = new SpreadRenderer(null);
        using (var whole = renderer.RenderPreview(project, spread, 400))
            Samples.Near(Samples.Blue, whole.GetPixel(350, 80));

        // With PerPage set, Left and Right are used instead of Whole. The left page shows the red
        // photo, and the right page shows a gradient that runs white to black from left to right
        // at angle 0.
        background.PerPage = true;
        using var pages = renderer.RenderPreview(project, spread, 400);
        Samples.Near(Samples.Red, pages.GetPixel(100, 80));
        Samples.Near(SKColors.White, pages.GetPixel(202, 80), 20);
        Samples.Near(SKColors.Black, pages.GetPixel(398, 80), 20);
        Assert.InRange(pages.GetPixel(300, 80).Red, 100, 160);
    }

    /// <summary>A frame shows the part of its photo that its crop and focus choose, with the
    /// border inside its edge and rounded corners.</summary>
    [Fact]
    public void Frames_keep_the_focus_the_border_and_the_corners()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        // The halves photo is red for x < 300 and blue beyond, so the crop window's position
        // decides the colour at a given fraction of the box.
        project.Photos[0].Path = samples.Photo("halves.jpg", 600, 450, Samples.Red, Samples.Blue);
        var box = project.Spreads[0].Items[0];
        (box.WidthMm, box.HeightMm) = (45, 45);
        var renderer = new SpreadRenderer(null);
        SKColor At(double fx, double fy)
        {
            using var bitmap = renderer.Render(project, project.Spreads[0], new ExportOptions { IncludeBleed = false }, []);
            // The position is converted from millimetres in the box at (10, 10) to pixels at 100
            // DPI with no bleed offset.
            return bitmap.GetPixel((int)((10 + 45 * fx) * 100 / 25.4), (int)((10 + 45 * fy) * 100 / 25.4));
        }

        // The 450 px square window: centred it is red up to 0.5 of the box, on a focus at 0.9 up to 1/3.
        Samples.Near(Samples.Red, At(0.4, 0.5));
        project.Photos[0].FocusX = 0.9;
        Samples.Near(Samples.Blue, At(0.4, 0.5));

        // A 7.2 pt border is 2.54 mm, about 0.056 of the 45 mm box, so 0.03 falls on the border. A
        // 36 pt (12.7 mm) top-left radius leaves the point at 0.01, 0.01 outside the frame,
        // showing the background.
        box.BorderPt = 7.2;
        box.BorderColor = "#FFFFFF";
        box.CornerRadiusTLPt = 36;
        Samples.Near(SKColors.White, At(0.03, 0.5));
        Samples.Near(Samples.Blue, At(0.01, 0.01));
        Samples.Near(Samples.Red, At(0.2, 0.5));
    }

    [Fact]
    public void Fit_follows_the_crop_and_anchors_an_untouched_crop_on_the_focus()
    {
        var crop = new CropSettings();
        // An untouched crop centres the 450 px square in the 600 px width: (600 − 450) / 2 = 75. A
        // focus at 0.9 wants the window centred at x 540, but it is clamped to the right edge at
        // 150, reported as offset (1, 0).
        Assert.Equal(SKRect.Create(75, 0, 450, 450), ImageFitService.GetSourceRect(600, 450, 45, 45, crop, null, null));
        Assert.Equal(SKRect.Create(150, 0, 450, 450), ImageFitService.GetSourceRect(600, 450, 45, 45, crop, 0.9, 0.5));
        Assert.Equal((1, 0), ImageFitService.ComputeOffsetForFocus(600, 450, 45, 45, 0.9, 0.5, 1));
        // Zoom halves the window; offsets -1 and 1 reach the edges; a touched crop ignores the focus.
        Assert.Equal(SKRect.Create(0, 225, 225, 225), ImageFitService.GetSourceRect(600, 450, 45, 45,
            new CropSettings { Zoom = 2, OffsetX = -1, OffsetY = 1 }, 0.9, 0.1));
        // An 80 × 40 box has a 2:1 aspect, so the full 600 px width is used with 300 px of height,
        // centred at y 75.
        Assert.Equal(SKRect.Create(0, 75, 600, 300), ImageFitService.GetSourceRect(600, 450, 80, 40, crop, null, null));
        Assert.True(ImageFitService.GetSourceRect(0, 450, 45, 45, crop, null, null).IsEmpty);
    }

    [Fact]
    public void Photos_load_upright_full_or_scaled()
    {
        using var samples = new Samples();
        // Stored 40 × 20 with the red half on the left; orientation 6 turns it a quarter clockwise.
        var path = samples.Photo("turned.jpg", 40, 20, Samples.Red, Samples.Blue, Samples.Exif(6, "2020:01:01 10:00:00"));
        // Orientation 6 turns the stored 40 × 20 image into 20 × 40, putting the red left half on
        // top.
        using var full = ImageOrientationLoader.Load(path)!;
        Assert.Equal((20, 40), (full.Width, full.Height));
        Samples.Near(Samples.Red, full.GetPixel(10, 5));
        Samples.Near(Samples.Blue, full.GetPixel(10, 35));
        // Asking for 10 halves the upright image to 10 × 20. Asking for 1000 keeps the native
        // width of 20, so the image is not enlarged.
        using var small = ImageOrientationLoader.LoadScaled(path, 10, null)!;
        Assert.Equal((10, 20), (small.Width, small.Height));
        using var kept = ImageOrientationLoader.LoadScaled(path, 1000, SKColorSpace.CreateSrgb())!;
        Assert.Equal(20, kept.Width);
        // A missing file and a non-image file both load as null rather than throwing.
        Assert.Null(ImageOrientationLoader.Load(Path.Combine(samples.Dir, "missing.jpg")));
        File.WriteAllText(Path.Combine(samples.Dir, "text.jpg"), "not a photo");
        Assert.Null(ImageOrientationLoader.LoadScaled(Path.Combine(samples.Dir, "text.jpg"), 10, null));
    }

    [Fact]
    public void Icc_profiles_describe_srgb_and_adobe_rgb()
    {
        using var srgb = SKColorSpace.CreateIcc(IccProfileWriter.For(ExportColorSpace.Srgb));
        Assert.True(srgb.IsSrgb);
        using var adobe = SKColorSpace.CreateIcc(IccProfileWriter.For(ExportColorSpace.AdobeRgb));
        Assert.True(adobe.ToColorSpaceXyz(out var xyz));
        // The Adobe RGB profile's primaries match Skia's AdobeRgb matrix within 0.001, and its
        // transfer gamma is 563/256. FromSkia produces bytes only for sRGB.
        Assert.All(xyz.Values.Zip(SKColorSpaceXyz.AdobeRgb.Values), p => Assert.Equal(p.Second, p.First, 0.001));
        Assert.True(adobe.GetNumericalTransferFunction(out var curve));
        Assert.Equal(563f / 256, curve.G, 0.001);
        Assert.True(SKColorSpace.CreateIcc(IccProfileWriter.FromSkia(ExportColorSpace.Srgb)!).IsSrgb);
        Assert.Null(IccProfileWriter.FromSkia(ExportColorSpace.AdobeRgb));
    }

    [Fact]
    public void File_names_fit_their_width_keeping_the_extension()
    {
        // Each character measures 10, so the 17-character name needs 170. At 125, "holiday….jpg"
        // (12 characters, 120) fits. At 50, "….jpg" fits exactly. Below that, even the kept
        // extension does not fit and the result is empty.
        static double Measure(string text) => text.Length * 10;
        Assert.Equal("holiday_beach.jpg", PhotoFileLabels.Fit("holiday_beach.jpg", Measure, 170));
        Assert.Equal("holiday….jpg", PhotoFileLabels.Fit("holiday_beach.jpg", Measure, 125));
        Assert.Equal("….jpg", PhotoFileLabels.Fit("holiday_beach.jpg", Measure, 50));
        Assert.Equal("", PhotoFileLabels.Fit("holiday_beach.jpg", Measure, 40));
    }
}
