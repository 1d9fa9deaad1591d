using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;
using Xunit;

namespace TalbeLor.Tests.Rendering;

public class SocialAndProofTests
{
    /// <summary>One picture of the whole spread, or a carousel of one per page padded to
    /// Instagram's tallest shape; the signature lands in its corner; files never overwrite.</summary>
    [Fact]
    public void Social_pictures_come_in_each_layout_with_the_signature()
    {
        using var samples = new Samples();
        var project = samples.Album(1);
        var spread = project.Spreads[0];
        using var photos = new PreviewPhotoCache(1000);
        var renderer = new SpreadRenderer(photos);
        List<SKBitmap> Render(SocialLayout layout, string? signature) =>
            SocialExport.Render(project, spread, new SocialExportOptions(layout, signature, SignatureCorner.BottomRight), renderer, 500);

        var plain = Assert.Single(Render(SocialLayout.FullSpread, null));
        var signed = Assert.Single(Render(SocialLayout.FullSpread, SocialExport.SignatureLine(" Studio ")));
        Assert.Equal((500, 200), (plain.Width, plain.Height));
        Assert.Equal("Studio · Powered by GALREVIK", SocialExport.SignatureLine(" Studio "));
        Assert.NotEqual(plain.GetPixel(470, 180), signed.GetPixel(470, 180));
        Assert.Equal(plain.GetPixel(30, 20), signed.GetPixel(30, 20));

        // Pages 50 × 100 mm are taller than 4:5, so each 250 × 500 page is padded to 400 × 500.
        project.Album = AlbumSettings.CreateForPageSize(50, 100, 100);
        var carousel = Render(SocialLayout.Carousel, null);
        Assert.Equal([(400, 500), (400, 500)], carousel.Select(p => (p.Width, p.Height)));
        Assert.Equal(SKColors.White, carousel[0].GetPixel(10, 250));
        Samples.Near(Samples.Red, carousel[0].GetPixel(150, 150));

        var folder = Path.Combine(samples.Dir, "social");
        Assert.Equal(["album_1.jpg", "album_2.jpg"], SocialExport.Save(carousel, folder, "album").Select(Path.GetFileName));
        Assert.Equal(["album_1 (2).jpg", "album_2 (2).jpg"], SocialExport.Save(carousel, folder, "album").Select(Path.GetFileName));
        foreach (var picture in carousel.Append(plain).Append(signed)) picture.Dispose();
    }

    /// <summary>Proofs of the chosen spreads, small and within the byte budget, with
    /// each photo's number and, when asked, its file name baked in.</summary>
    [Fact]
    public void Proofs_render_the_chosen_spreads_with_photo_numbers_and_file_names()
    {
        using var samples = new Samples();
        var project = samples.Album(3);
        var exporter = new ProofExporter();
        var progress = new List<(int, int)>();
        var proof = Assert.Single(exporter.RenderSpreads(project, [2], 300, 20_000, new Progress<(int, int)>(progress.Add), 1));
        var bare = Assert.Single(exporter.RenderSpreads(project, [2], 300, 20_000));

        Assert.Equal((2, "s2"), (proof.Order, proof.SpreadId));
        Assert.True(proof.Jpeg.Length <= 20_000);
        var number = Assert.Single(proof.Photos);
        Assert.Equal((1, "b2", 0.05, 0.125), (number.Number, number.BoxId, number.X, number.Y));
        using var labelled = Samples.Decode(proof.Jpeg);
        using var plain = Samples.Decode(bare.Jpeg);
        Assert.Equal((300, 120), (labelled.Width, labelled.Height));
        // The file-name pill sits at the bottom left of the box (x 15..105, y 15..82).
        Samples.Near(Samples.Red, plain.GetPixel(20, 73), 16);
        Assert.True(labelled.GetPixel(20, 73).Red < 150);
    }

    /// <summary>Photos number page by page, in rows from the top, each row left to right;
    /// hidden, empty and off-spread boxes get none.</summary>
    [Fact]
    public void Photos_number_page_by_page_in_rows_left_to_right()
    {
        var spread = new Spread();
        void Box(string id, double x, double y, string? photo = "p", bool hidden = false) =>
            spread.Items.Add(new PhotoBox { Id = id, PhotoId = photo, XMm = x, YMm = y, WidthMm = 30, HeightMm = 20, IsHidden = hidden });
        Box("right", 110, 5);
        Box("second", 50, 12);
        Box("first", 10, 10);
        Box("below", 10, 40);
        Box("hidden", 10, 60, hidden: true);
        Box("empty", 50, 60, null);
        Box("off", 300, 10);
        var album = AlbumSettings.CreateForPageSize(100, 80);

        Assert.Equal(["first", "second", "below", "right"], ProofPhotoNumbering.Number(spread, album).Select(p => p.BoxId));
        Assert.Equal([1, 2, 3, 4], ProofPhotoNumbering.Number(spread, album).Select(p => p.Number));
        Assert.Empty(ProofPhotoNumbering.Number(spread, new AlbumSettings()));
    }
}
