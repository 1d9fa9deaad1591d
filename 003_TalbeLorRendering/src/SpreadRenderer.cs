using TalbeLor.Core.Models;
using SkiaSharp;

namespace TalbeLor.Rendering;

public sealed class SpreadRenderer
{
    private readonly IPhotoImageSource? _photos;

    public SpreadRenderer(IPhotoImageSource? photos) => _photos = photos;

    public static int PreviewDpi(AlbumSettings album, int pixelWidth) => throw new NotImplementedException();

    public SKBitmap Render(AlbumProject project, Spread spread, ExportOptions options, List<string> warnings) => throw new NotImplementedException();

    public SKBitmap RenderCover(AlbumProject project, Cover cover, ExportOptions options, List<string> warnings) => throw new NotImplementedException();

    public SKBitmap RenderPreview(AlbumProject project, Spread spread, int pixelWidth,
        ExportOptions? options = null, List<string>? warnings = null, bool includeBleed = false,
        bool solidBleed = false, bool coreOnly = false, bool gridLines = true, bool stampLabels = true,
        bool advanced = false) => throw new NotImplementedException();
}
