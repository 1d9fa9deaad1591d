using System.Numerics;
using System.Text.Json;
using TalbeLor.Core.Models;
namespace TalbeLor.Core.Services;

/// <summary>Recognises an album by its placed photos and counts the design credits it needs.</summary>
public static class AlbumIdentity
{
    public const int CollagesPerCredit = 30;

    /// <summary>The share of one album's photos the other must hold for both to count as the same
    /// album. Checked in both directions.</summary>
    public const double SameAlbumShare = 0.7;

    /// <summary>Two perceptual hashes this many bits apart or fewer belong to the same photo.</summary>
    public const int NearBits = 6;

    /// <summary>Collages in it — every spread that holds anything. An empty leftover spread is
    /// no collage and does not count.</summary>
    public static int Collages(AlbumProject project) =>
        project.Spreads.Count(s => s.Items.Count > 0 || s.Texts.Count > 0 || s.Elements.Count > 0);

    /// <summary>
    /// Always at least one credit, even for zero collages; a negative count is read as zero.
    /// Example: 30 collages cost 1 credit, 31 cost 2.
    /// </summary>
    public static int CreditsNeeded(int collages) => Math.Max(1, (int)Math.Ceiling(Math.Max(0, collages) / (double)CollagesPerCredit));

    /// <summary>Mints the album's id if it has none. Returns whether a new id was set.</summary>
    public static bool EnsureId(AlbumProject project)
    {
        // A blank or whitespace id counts as none and is replaced.
        if (!string.IsNullOrWhiteSpace(project.AlbumId)) return false;
        project.AlbumId = Guid.NewGuid().ToString("N");
        return true;
    }

    /// <summary>Only the photos that are placed on a spread or on the cover.</summary>
    public static List<PhotoAsset> PlacedPhotos(AlbumProject project)
    {
        // Cover frames count too. Boxes without a photo are dropped, and a photo placed twice
        // counts once.
        var ids = project.Spreads.SelectMany(s => s.Items)
            .Concat(project.Cover?.Items ?? new List<PhotoBox>())
            .Select(b => b.PhotoId).OfType<string>().ToHashSet();
        return project.Photos.Where(p => ids.Contains(p.Id)).ToList();
    }

    /// <summary>Whether these photos are the same photos an unlock covers. Every photo of each is
    /// matched against the other's by its perceptual hash, and the matches must make up at least
    /// <see cref="SameAlbumShare"/> of both sets.</summary>
    public static bool SameAlbum(IReadOnlyList<string> photos, IReadOnlyList<string> unlocked)
    {
        // Two empty sets count as the same album.
        if (photos.Count == 0 && unlocked.Count == 0) return true;
        if (photos.Count == 0 || unlocked.Count == 0) return false;
        var same = Shared(photos, unlocked);
        // Hashes that fail to parse still count in both totals, so they lower the share.
        return same / (double)photos.Count >= SameAlbumShare
            && same / (double)unlocked.Count >= SameAlbumShare;
    }

    private static int Shared(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Each hash of b can be matched only once, so a duplicate in a needs its own partner.
        var remaining = b.Select(Parse).OfType<ulong>().ToList();
        var unmatched = new List<ulong>();
        var same = 0;
        // Exact matches are all taken first, so a near match cannot use up a hash that another
        // photo matches exactly.
        foreach (var value in a.Select(Parse).OfType<ulong>())
        {
            var exact = remaining.IndexOf(value);
            if (exact >= 0) { remaining.RemoveAt(exact); same++; continue; }
            unmatched.Add(value);
        }
        // What did not match exactly is the same photo only if another hash lies close to it.
        foreach (var value in unmatched)
        {
            // Takes the first hash within the distance, not the closest one.
            var near = remaining.FindIndex(other => BitOperations.PopCount(value ^ other) <= NearBits);
            if (near >= 0) { remaining.RemoveAt(near); same++; }
        }
        return same;
    }

    /// <summary>
    /// Only exactly 16 hex digits (64 bits) parse; anything else is null and is skipped.
    /// </summary>
    private static ulong? Parse(string hex) =>
        hex.Length == 16 && ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
}
