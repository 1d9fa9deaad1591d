/*
 * Loads a photo from a path into a requested Skia color space and returns a lease.
 */
using SkiaSharp;

namespace TalbeLor.Rendering;

public interface IPhotoImageSource
{
    PhotoImageLease Load(string path, SKColorSpace colorSpace);
}
