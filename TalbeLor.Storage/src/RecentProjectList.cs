namespace TalbeLor.Storage;

/// <summary>
/// Merges the tracked recent projects and the project files discovered on disk into one list.
/// </summary>
/// <remarks>
/// Tracked paths come first, in the order given; discovered files follow, most recently modified first.
/// Paths that were already taken are skipped, and the list stops at the requested maximum.
/// </remarks>
public static class RecentProjectList
{
    public static List<string> Order(IEnumerable<string> tracked, IEnumerable<(string FilePath, DateTime ModifiedTime)> discovered, int max)
    {
        List<string> result = new List<string>();
        // A max of zero or less returns an empty list without looking at either input.
        if (max <= 0) return result;

        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Tracked paths keep their own order and go first.
        foreach (var path in tracked)
        {
            // Blank paths and duplicates after normalizing are skipped. Only the first spelling
            // seen is kept, and it is returned as it was given, not in its normalized form.
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(Normalize(path))) continue;
            result.Add(path);
            if (result.Count == max) return result;
        }

        // A file that is also tracked keeps its tracked position and is not added again here.
        foreach (var file in discovered.OrderByDescending(file => file.ModifiedTime))
        {
            string path = file.FilePath;
            if (string.IsNullOrWhiteSpace(path) || !seen.Add(Normalize(path))) continue;
            result.Add(path);
            if (result.Count == max) break;
        }

        return result;
    }

    /// <summary>
    /// Compared paths allow for differences between backslashes, letter case, and a trailing separator.
    /// </summary>
    /// <remarks>
    /// Other ways of naming the same file, such as symbolic links, are not resolved. If the path cannot be made canonical, it is returned as it is.
    /// </remarks>
    private static string Normalize(string path)
    {
        try
        {
            // The trailing separator is trimmed so that "C:\a\" and "C:\a" compare as equal.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            // Paths that GetFullPath rejects are compared as raw text, and case is still ignored
            // by the set.
            return path;
        }
    }
}
