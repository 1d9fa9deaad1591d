namespace TalbeLor.Rendering;

/// <summary>
/// Writes exported images straight into a folder on disk — the non-packaged default.
/// </summary>
public sealed class FolderExportSink : IExportSink
{
    private readonly string _folder;

    public FolderExportSink(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        // The folder is created up front, so every later Create only has to open a file.
        Directory.CreateDirectory(folder);
        _folder = folder;
    }

    public Stream Create(string fileName) => File.Create(ResolveName(fileName));

    /// <summary>
    /// Returns the full path recorded in ExportResult.Files for each written file.
    /// </summary>
    public string ResolveName(string fileName) => Path.Combine(_folder, fileName);
}
