using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

/// <summary>
/// Exports an album design for professional printing: each spread rendered at the album DPI
/// as a full-resolution file, plus a multi-page PDF.
/// </summary>
public sealed class ExportService
{
    /// <summary>
    /// 72 PDF points per inch over 25.4 mm per inch, about 2.835 points per mm; 300 mm becomes
    /// about 850.4 points.
    /// </summary>
    private const double PointsPerMm = 72.0 / 25.4;

    /// <summary>
    /// Mitchell cubic sampling, used when scaling rendered spreads and covers onto PDF pages.
    /// </summary>
    private static readonly SKSamplingOptions HighQuality = new(SKCubicResampler.Mitchell);

    /// <summary>
    /// One renderer is shared by every export call made on this service instance.
    /// </summary>
    private readonly SpreadRenderer _renderer = new SpreadRenderer(null);

    public ExportResult ExportToJpg(AlbumProject project, string outputFolder, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        return ExportToJpg(project, new FolderExportSink(outputFolder), options, progress);
    }

    /// <summary>
    /// Export each chosen spread as a JPEG through an <see cref="IExportSink"/> — a folder, or an
    /// archive when the caller wants one export bundled into a single file.
    /// </summary>
    public ExportResult ExportToJpg(AlbumProject project, IExportSink sink, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        options ??= new ExportOptions();
        var quality = Math.Clamp(options.JpegQuality, 1, 100);
        // The quality is clamped once here and captured by the encode callback for every spread
        // and the cover.
        return ExportImageSequence(project, sink, options, progress, "jpg", (bitmap, stream, dpi) => EncodeJpeg(bitmap, stream, quality, dpi));
    }

    public ExportResult ExportToPng(AlbumProject project, string outputFolder, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        return ExportToPng(project, new FolderExportSink(outputFolder), options, progress);
    }

    public ExportResult ExportToPng(AlbumProject project, IExportSink sink, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        options ??= new ExportOptions();
        return ExportImageSequence(project, sink, options, progress, "png",
            (bitmap, stream, _) => EncodePng(bitmap, stream));
    }

    public ExportResult ExportToTiff(AlbumProject project, string outputFolder, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        return ExportToTiff(project, new FolderExportSink(outputFolder), options, progress);
    }

    /// <summary>
    /// Export each chosen spread as a TIFF through an <see cref="IExportSink"/>, with the album DPI
    /// and colour profile embedded so a RIP or Photoshop reads the right physical size and colour.
    /// </summary>
    public ExportResult ExportToTiff(AlbumProject project, IExportSink sink, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        options ??= new ExportOptions();

        // Tagged to the chosen export space: a printer builds its CMYK transform from this
        // profile, so tagging the wrong one prints Adobe RGB work darker and duller than on screen.
        var profile = IccProfileWriter.FromSkia(options.ColorSpace) ?? IccProfileWriter.For(options.ColorSpace);

        return ExportImageSequence(project, sink, options, progress, "tif",
            (bitmap, stream, dpi) => TiffWriter.Write(bitmap, stream, dpi, profile));
    }

    /// <summary>
    /// Render one spread and write it to a file. The extension decides the format (PNG or JPEG).
    /// </summary>
    public ExportResult ExportSpreadToFile(AlbumProject project, Spread spread, string filePath,
        ExportOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        EnsureParentDirectory(filePath);

        using var stream = File.Create(filePath);
        // The format comes from the extension alone: ".png" in any case gives PNG, and anything
        // else is written as JPEG.
        var result = ExportSpread(project, spread, stream, FormatFromExtension(filePath), options);
        result.Files.Add(filePath);

        return result;
    }

    /// <summary>
    /// Render one spread and encode it to a stream — the in-memory counterpart of
    /// <see cref="ExportSpreadToFile"/>, for callers that already know the destination and format.
    /// </summary>
    public ExportResult ExportSpread(AlbumProject project, Spread spread, Stream destination,
        ExportImageFormat format, ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(destination);
        options ??= new ExportOptions();

        var result = new ExportResult();

        using var bitmap = _renderer.Render(project, spread, options, result.Warnings);
        ApplyWatermarkIfNeeded(bitmap, options);
        // The spread is tagged with the album DPI; covers instead use their own DPI.
        Encode(bitmap, destination, format, Math.Clamp(options.JpegQuality, 1, 100), project.Album.Dpi);

        result.ExportedSpreads = 1;

        return result;
    }

    /// <summary>Render the project's cover to a file.</summary>
    public ExportResult ExportCoverToFile(AlbumProject project, string filePath, ExportOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        EnsureParentDirectory(filePath);

        using var stream = File.Create(filePath);
        var result = ExportCover(project, stream, FormatFromExtension(filePath), options);
        result.Files.Add(filePath);

        return result;
    }

    /// <summary>Render the project's cover and encode it to a stream.</summary>
    public ExportResult ExportCover(AlbumProject project, Stream destination, ExportImageFormat format,
        ExportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(destination);

        var cover = project.Cover
            ?? throw new InvalidOperationException("The project has no cover to export.");

        options ??= new ExportOptions();

        var result = new ExportResult();

        using var bitmap = _renderer.RenderCover(project, cover, options, result.Warnings);
        ApplyWatermarkIfNeeded(bitmap, options);

        // A cover with no positive DPI is tagged at 300 DPI; 299.6 rounds to 300.
        var dpi = cover.Dpi > 0 ? (int)Math.Round(cover.Dpi) : 300;
        Encode(bitmap, destination, format, Math.Clamp(options.JpegQuality, 1, 100), dpi);

        // ExportedSpreads and CoverExported stay unset here, because only a cover was written.
        return result;
    }

    /// <summary>
    /// Export a multi-page PDF: optional cover page first, then each chosen spread.
    /// </summary>
    public ExportResult ExportToPdf(AlbumProject project, string outputFilePath, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFilePath);

        EnsureParentDirectory(outputFilePath);

        using var stream = File.Create(outputFilePath);
        var result = ExportToPdf(project, stream, options, progress);
        result.Files.Add(outputFilePath);

        return result;
    }

    /// <summary>
    /// Export a multi-page PDF into <paramref name="destination"/>: optional cover page first, then
    /// each chosen spread at the album DPI. The stream is not closed here, so a caller can bundle
    /// the PDF — and other files — into a single archive.
    /// </summary>
    public ExportResult ExportToPdf(AlbumProject project, Stream destination, ExportOptions? options = null,
        IProgress<(int Current, int Total)>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(destination);

        options ??= new ExportOptions();

        var result = new ExportResult();

        // A PDF export cannot carry a non-sRGB profile tag and would silently render as sRGB.
        // Say so instead of getting it wrong.
        if (options.ColorSpace != ExportColorSpace.Srgb)
        {
            result.Warnings.Add(string.Format(
                Core.Texts.EngineStrings.PdfCannotEmbedProfile, options.ColorSpace.DisplayName()));

            // From here the reassigned copy is used, so the renderer also works in sRGB and the
            // caller's options stay untouched.
            options = options.WithColorSpace(ExportColorSpace.Srgb);
        }

        var spreads = SelectSpreads(project, options);
        var settings = project.Album;

        var bleed = options.IncludeBleed ? settings.BleedMm : 0;
        // Page size is in points: spread width plus bleed on both sides. At 300 mm with 3 mm
        // bleed, 306 mm gives about 867.4 points.
        var pageWidth = (float)((settings.SpreadWidthMm + bleed * 2) * PointsPerMm);
        var pageHeight = (float)((settings.PageHeightMm + bleed * 2) * PointsPerMm);

        // disposeManagedStream is false so the caller's stream stays open once the PDF is written.
        using var pdfStream = new SKManagedWStream(destination, disposeManagedStream: false);
        using var document = SKDocument.CreatePdf(pdfStream,
            new SKDocumentPdfMetadata
            {
                // Rasterize at four times the album DPI (at least 1200), so page images keep
                // their detail when scaled onto the page.
                RasterDpi = (float)Math.Max(settings.Dpi * 4, 1200),
                EncodingQuality = Math.Clamp(options.JpegQuality, 1, 100),
                Title = string.IsNullOrWhiteSpace(project.ProjectName) ? "Album" : project.ProjectName,
            });

        var exported = 0;

        // In the PDF the cover must come first, before any spread page, because pages appear in
        // the order they are begun.
        if (options.IncludeCover && project.Cover is { } cover)
        {
            var coverDpi = cover.Dpi > 0 ? cover.Dpi : 300;
            // The page size comes from pixels over DPI, in inches, times 72. For example, 3600 px
            // at 300 DPI gives 12 inches, or 864 points.
            var coverWidth = (float)(cover.WidthPx / coverDpi * 72);
            var coverHeight = (float)(cover.HeightPx / coverDpi * 72);

            using var coverBitmap = _renderer.RenderCover(project, cover, options, result.Warnings);
            ApplyWatermarkIfNeeded(coverBitmap, options);

            using var coverImage = SKImage.FromBitmap(coverBitmap);

            var coverCanvas = document.BeginPage(coverWidth, coverHeight);

            coverCanvas.DrawImage(coverImage,
                SKRect.Create(0, 0, coverWidth, coverHeight), HighQuality);

            document.EndPage();
            result.CoverExported = true;
        }

        foreach (var spread in spreads)
        {
            using var bitmap = _renderer.Render(project, spread, options, result.Warnings);
            ApplyWatermarkIfNeeded(bitmap, options);
            using var image = SKImage.FromBitmap(bitmap);

            var canvas = document.BeginPage(pageWidth, pageHeight);

            canvas.DrawImage(image, SKRect.Create(0, 0, pageWidth, pageHeight), HighQuality);

            document.EndPage();

            // Progress counts spreads only; the cover page is never reported.
            progress?.Report((++exported, spreads.Count));
        }

        // Close finalizes the PDF into the stream; until then the output is incomplete.
        document.Close();

        result.ExportedSpreads = spreads.Count;

        return result;
    }
    private ExportResult ExportImageSequence(
        AlbumProject project,
        IExportSink sink,
        ExportOptions options,
        IProgress<(int Current, int Total)>? progress,
        string extension,
        Action<SKBitmap, Stream, int> encode)
    {
        ArgumentNullException.ThrowIfNull(sink);

        var result = new ExportResult();
        var stem = MakeFileSafe(project.ProjectName);
        var spreads = SelectSpreads(project, options);

        var exported = 0;

        foreach (var spread in spreads)
        {
            // The spread index is zero-padded to three digits so file names sort in order; index 7
            // becomes "_spread_007". Duplicate indices would overwrite each other's file.
            var fileName = $"{stem}_spread_{spread.Index:000}.{extension}";

            using var bitmap = _renderer.Render(project, spread, options, result.Warnings);
            ApplyWatermarkIfNeeded(bitmap, options);

            // The stream is disposed before ResolveName and progress, so each file is complete
            // before it is reported.
            using (var stream = sink.Create(fileName))
            {
                encode(bitmap, stream, project.Album.Dpi);
            }

            result.Files.Add(sink.ResolveName(fileName));
            progress?.Report((++exported, spreads.Count));
        }

        // In image exports the cover is written after the spreads, unlike the PDF, where it comes
        // first.
        if (options.IncludeCover && project.Cover is { } cover)
        {
            var coverFileName = stem + "_cover." + extension;

            using var coverBitmap = _renderer.RenderCover(project, cover, options, result.Warnings);
            ApplyWatermarkIfNeeded(coverBitmap, options);

            // Same fallback as the cover stream export: a missing or non-positive DPI becomes 300.
            var coverDpi = cover.Dpi > 0 ? (int)Math.Round(cover.Dpi) : 300;

            using (var coverStream = sink.Create(coverFileName))
            {
                encode(coverBitmap, coverStream, coverDpi);
            }

            result.Files.Add(sink.ResolveName(coverFileName));
            result.CoverExported = true;
        }

        result.ExportedSpreads = spreads.Count;

        return result;
    }

    private static void Encode(SKBitmap bitmap, Stream destination, ExportImageFormat format, int quality, int dpi)
    {
        if (format == ExportImageFormat.Png)
        {
            EncodePng(bitmap, destination);
        }
        else
        {
            EncodeJpeg(bitmap, destination, quality, dpi);
        }
    }

    private static ExportImageFormat FormatFromExtension(string path) =>
        Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? ExportImageFormat.Png
            : ExportImageFormat.Jpeg;

    /// <summary>
    /// Create the folder a file is about to be written into.
    /// </summary>
    private static void EnsureParentDirectory(string filePath) =>
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);

    /// <summary>
    /// Write the JPEG with its pixel density taken from <paramref name="dpi"/>, so importers read
    /// the intended physical print size.
    /// </summary>
    private static void EncodeJpeg(SKBitmap bitmap, Stream destination, int quality, int dpi)
    {
        // 4:4:4 keeps full chroma resolution, and alpha is ignored because JPEG cannot store it.
        var options = new SKJpegEncoderOptions(quality, SKJpegEncoderDownsample.Downsample444, SKJpegEncoderAlphaOption.Ignore);
        byte[]? bytes = null;

        using (var raw = new SKDynamicMemoryWStream())
        {
            using var pixels = bitmap.PeekPixels();

            if (pixels is not null && pixels.Encode(raw, options))
            {
                using var data = raw.DetachAsData();
                bytes = data.ToArray();
            }
        }

        // Falls back to encoding through SKImage when the pixels cannot be peeked or the direct
        // encode fails.
        if (bytes is null)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            bytes = encoded.ToArray();
        }

        var stamped = WithJpegDensity(bytes, dpi);
        destination.Write(stamped, 0, stamped.Length);
    }

    /// <summary>
    /// Patch the JFIF units flag and pixel density in place, or insert a JFIF header after the
    /// start-of-image marker when there is none.
    /// </summary>
    private static byte[] WithJpegDensity(byte[] bytes, int dpi)
    {
        // The JFIF density fields are 16-bit, so the DPI is clamped to 1..65535; 0 is written as
        // 1.
        var density = Math.Clamp(dpi, 1, 65535);

        // SOI FF D8, then segments until SOS or EOI.
        if (bytes.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            return bytes;
        }

        var offset = 2;

        // Needs four bytes per segment (marker plus length); a stream too short for that falls
        // through to header insertion.
        while (offset + 3 < bytes.Length)
        {
            if (bytes[offset] != 0xFF)
            {
                break;
            }

            var marker = bytes[offset + 1];

            // Stops at start-of-scan or end-of-image, because no header segments follow either.
            if (marker is 0xDA or 0xD9)
            {
                break;
            }

            // The big-endian segment length includes its own two length bytes but not the marker.
            var length = (bytes[offset + 2] << 8) | bytes[offset + 3];

            // A zero, undersized, or past-the-end segment length — stop rather than read out of bounds.
            if (length < 2 || offset + 2 + length > bytes.Length)
            {
                break;
            }

            var payload = offset + 4;
            var remaining = length - 2;

            // APP0 with the JFIF signature: units at +7, Xdensity/Ydensity at +8/+10.
            if (marker == 0xE0 && remaining >= 14 &&
                bytes[payload] == 0x4A && bytes[payload + 1] == 0x46 &&
                bytes[payload + 2] == 0x49 && bytes[payload + 3] == 0x46 && bytes[payload + 4] == 0x00)
            {
                bytes[payload + 7] = 0x01; // dots per inch
                WriteUInt16BigEndian(bytes, payload + 8, density);
                WriteUInt16BigEndian(bytes, payload + 10, density);
                return bytes;
            }

            // Skips the two marker bytes plus the length to reach the next segment.
            offset += 2 + length;
        }

        // No JFIF header — insert a complete APP0 segment right after SOI.
        var header = new byte[18];
        // The length 0x0010 (16) covers the length field plus a 14-byte JFIF payload: signature,
        // version 1.2, units, two densities, and zero-size thumbnail bytes left at 0.
        header[0] = 0xFF; header[1] = 0xE0; header[2] = 0x00; header[3] = 0x10;
        header[4] = 0x4A; header[5] = 0x46; header[6] = 0x49; header[7] = 0x46; header[8] = 0x00;
        header[9] = 0x01; header[10] = 0x02;
        header[11] = 0x01; // dots per inch
        WriteUInt16BigEndian(header, 12, density);
        WriteUInt16BigEndian(header, 14, density);

        var combined = new byte[bytes.Length + header.Length];
        // The SOI marker stays first; the new APP0 is placed between it and the original segments.
        combined[0] = bytes[0];
        combined[1] = bytes[1];
        Buffer.BlockCopy(header, 0, combined, 2, header.Length);
        Buffer.BlockCopy(bytes, 2, combined, 2 + header.Length, bytes.Length - 2);

        return combined;
    }

    private static void WriteUInt16BigEndian(byte[] bytes, int offset, int value)
    {
        bytes[offset] = (byte)(value >> 8);
        bytes[offset + 1] = (byte)value;
    }

    private static void EncodePng(SKBitmap bitmap, Stream destination)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        data.SaveTo(destination);
    }

    private static void ApplyWatermarkIfNeeded(SKBitmap bitmap, ExportOptions options)
    {
        if (options.ApplyWatermark)
        {
            TrialWatermark.Stamp(bitmap, options.WatermarkText);
        }
    }

    /// <summary>The spreads an export should include, in index order.</summary>
    public static List<Spread> SelectSpreads(AlbumProject project, ExportOptions options)
    {
        var ordered = project.Spreads.OrderBy(s => s.Index);

        var wanted = options.SpreadIndices;

        // A null or empty list means all spreads. Unknown indices are ignored silently, so the
        // result can be empty.
        return wanted is null || wanted.Count == 0
            ? ordered.ToList()
            : ordered.Where(s => wanted.Contains(s.Index)).ToList();
    }

    public static string MakeFileSafe(string name)
    {
        // Null, empty or whitespace names become "album"; characters invalid in file names become
        // underscores.
        var safe = string.IsNullOrWhiteSpace(name) ? "album" : name.Trim();

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }

        return safe;
    }
}
