/*
 * Lists the file formats an export can be written as.
 */
namespace TalbeLor.Rendering;

public enum ExportFormat
{
    Jpg,
    Pdf,
    Png,
    Tiff
}
