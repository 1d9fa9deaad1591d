using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalbeLor.Core.Models;

namespace TalbeLor.Services.Proofing;

/// <summary>
/// What each spread of an album looks like, as a fingerprint: the spread's content, the album's
/// size and the photo files placed on it. A spread whose fingerprint changed needs a new proof.
/// </summary>
public static class ProofFingerprint
{
    /// <summary>Spread order (1-based, as the proof numbers them) → fingerprint.</summary>
    public static Dictionary<int, string> ForProject(AlbumProject project)
    {
        string album = JsonSerializer.Serialize(project.Album);
        var photos = project.Photos.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        var fingerprints = new Dictionary<int, string>();
        int order = 0;
        foreach (var spread in project.Spreads.OrderBy(s => s.Index))
        {
            var text = new StringBuilder(album).Append(JsonSerializer.Serialize(spread));
            foreach (var item in spread.Items)
                if (item.PhotoId is { } id && photos.TryGetValue(id, out var photo))
                    text.Append('|').Append(photo.Path).Append('|').Append(photo.Fingerprint);
            fingerprints[++order] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..16];
        }
        return fingerprints;
    }
}
