using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalbeLor.Desktop.Services;

/// <summary>Finds the photos among files and folders that were picked or dropped.</summary>
public sealed class PhotoImportService
{
    /// <summary>The photo kinds the program reads: JPG and PNG.</summary>
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png"];

    /// <summary>
    /// The photo files among <paramref name="paths"/>: a file counts when it is a photo, a folder
    /// gives every photo in it and in its folders, in name order. Other files are passed over, and
    /// a file named twice is listed once.
    /// </summary>
    public List<string> CollectImageFiles(string[] paths)
    {
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        .Where(IsPhoto).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex)
                {
                    Log.Error("folder could not be read: " + path, ex);
                }
            }
            else if (File.Exists(path) && IsPhoto(path))
            {
                files.Add(path);
            }
        }
        return files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsPhoto(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
