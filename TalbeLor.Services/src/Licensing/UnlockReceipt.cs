using System.Text.Json.Serialization;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// The server's signed receipt for an album let out: the key it was let out on, the album and the
/// fingerprints of its photos. Only a receipt whose signature holds is read.
/// </summary>
public sealed class UnlockReceipt
{
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("album_id")] public string AlbumId { get; init; } = "";
    [JsonPropertyName("photos")] public List<string> Photos { get; init; } = [];

    /// <summary>The receipt's contents; null without one or when its signature does not hold.</summary>
    public static UnlockReceipt? Read(string? receipt) => LicenseSignature.Read<UnlockReceipt>(receipt);

    public bool IsFor(string key) => string.Equals(Key, key.Trim(), StringComparison.Ordinal);
}
