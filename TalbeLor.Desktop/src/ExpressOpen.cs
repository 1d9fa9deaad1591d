using System;
using System.IO;
using System.Linq;

namespace TalbeLor.Desktop;

/// <summary>Opening an album straight from the file manager: the file comes as a start argument.</summary>
public static class ExpressOpen
{
    /// <summary>The full path of the first argument that names an existing album file, or null.</summary>
    public static string? PathFromArgs(string[] args) =>
        args.Where(a => a.EndsWith(".acalbum", StringComparison.OrdinalIgnoreCase) && File.Exists(a))
            .Select(Path.GetFullPath)
            .FirstOrDefault();
}
