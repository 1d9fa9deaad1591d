using System.Text.RegularExpressions;

namespace TalbeLor.Core.Services;

/// <summary>
/// Turns what the user typed in a timeline selection — file names, or
/// numbers found in them — into the files they meant. Pure: nothing here
/// touches the disk.
/// </summary>
public static class SelectionMatcher
{
    private static readonly Regex Separators = new(@"[\s,;]+");
    private static readonly Regex Numbers = new(@"\d+");

    public static List<string> ParseTokens(string? text)
    {
        // Duplicate tokens are dropped case-insensitively, keeping the first spelling and the
        // typed order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tokens = new List<string>();
        foreach (var token in Separators.Split(text ?? string.Empty))
        {
            var trimmed = token.Trim();
            if (trimmed.Length > 0 && seen.Add(trimmed))
                tokens.Add(trimmed);
        }
        return tokens;
    }

    /// <summary>
    /// A token first matches a file by its name, or by its name without
    /// extension. Otherwise each number in it matches the file whose name
    /// is exactly that number, else the file whose last number it is.
    /// Tokens without numbers, and numbers nothing answers, come back in the
    /// second list.
    /// </summary>
    public static (List<string> Matched, List<string> Unmatched) Resolve(
        IEnumerable<string> files, IReadOnlyList<string> tokens)
    {
        var byFileName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var byStem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Files whose stem is wholly a number, such as 0042, are found by that number before any
        // file merely ending in it, so 42 picks that file over IMG_42.
        var byWholeNumber = new Dictionary<long, string>();
        var byLastNumber = new Dictionary<long, string>();
        foreach (var path in files)
        {
            var stem = Path.GetFileNameWithoutExtension(path);
            // TryAdd keeps the first file seen for each key, so duplicates resolve to earlier
            // files in the given order.
            byFileName.TryAdd(Path.GetFileName(path), path);
            byStem.TryAdd(stem, path);
            if (long.TryParse(stem, out var whole))
                byWholeNumber.TryAdd(whole, path);
            else if (LastNumber(stem) is {} number)
                byLastNumber.TryAdd(number, path);
        }

        var matched = new List<string>();
        var unmatched = new List<string>();
        // A file reached by several tokens or numbers is listed once, at its first match.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Take(string path)
        {
            if (used.Add(path))
                matched.Add(path);
        }

        foreach (var token in tokens)
        {
            var stem = Path.GetFileNameWithoutExtension(token);
            if ((byFileName.GetValueOrDefault(token) ?? byStem.GetValueOrDefault(token)
                    ?? (stem.Length > 0 ? byStem.GetValueOrDefault(stem) : null)) is {} byName)
            {
                Take(byName);
                continue;
            }

            var numbers = Numbers.Matches(token);
            if (numbers.Count == 0)
            {
                unmatched.Add(token);
                continue;
            }
            // Every number in a token is tried separately, so "12-15" matches two files rather
            // than a range.
            foreach (Match match in numbers)
            {
                // A number too long for a long fails to parse and is reported as unmatched.
                if (long.TryParse(match.Value, out var number)
                    && (byWholeNumber.GetValueOrDefault(number) ?? byLastNumber.GetValueOrDefault(number)) is {} path)
                {
                    Take(path);
                    continue;
                }
                unmatched.Add(match.Value);
            }
        }

        return (matched, unmatched);
    }

    private static long? LastNumber(string stem)
    {
        var matches = Numbers.Matches(stem);
        return matches.Count > 0 && long.TryParse(matches[^1].Value, out var last) ? last : null;
    }
}
