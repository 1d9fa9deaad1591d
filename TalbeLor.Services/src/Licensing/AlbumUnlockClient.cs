/*
 * Asks a licensing service over HTTP whether an album may be unlocked, and keeps a local JSON
 * record of unlocks that came with a signed receipt. AskAsync builds the request from the key, the
 * device id from DeviceIdentity, the album id, collage count and photos, then posts it. Every
 * outcome comes back as an UnlockAnswer: server errors, throttling, empty bodies, unverifiable
 * receipts and the listed network exceptions become offline answers rather than exceptions.
 * UnlockedAlbums stores entries in one file under the given folder. Its Add skips receipts that do
 * not parse and albums that Contains already matches by receipt key and photos.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Core.Services;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// Error holds the text to show for a refusal; it stays null when the unlock is allowed or the
/// refusal is only a credit shortfall.
/// </summary>
public sealed record UnlockAnswer(
    bool Allowed,
    string Reason,
    int Charged,
    int Needs,
    int AlbumCredits,
    bool NetworkError,
    string? Error,
    string? Receipt = null,
    bool CreditsForSale = true)
{
    /// <summary>
    /// Offline answers are refusals with zero counts and NetworkError set, so callers can tell a
    /// failed exchange from a server "no".
    /// </summary>
    public static UnlockAnswer Offline(string message) =>
        new(false, "offline", 0, 0, 0, NetworkError: true, Error: message);
}

public static class AlbumUnlockClient
{
    /// <summary>
    /// One shared client serves every call; hitting the 20-second timeout throws
    /// TaskCanceledException, which AskAsync catches and reports as offline.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address("https://licensing.example")),
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Web defaults read property names case-insensitively; the JsonPropertyName attributes fix the
    /// snake_case names on both DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class UnlockRequest
    {
        [JsonPropertyName("product")] public string Product { get; set; } = "galrevik2";
        [JsonPropertyName("key")] public string Key { get; set; } = "";
        [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
        [JsonPropertyName("album_id")] public string AlbumId { get; set; } = "";
        [JsonPropertyName("collages")] public int Collages { get; set; }
        [JsonPropertyName("photos")] public List<string> Photos { get; set; } = [];
        [JsonPropertyName("dry_run")] public bool DryRun { get; set; }
    }

    private sealed class UnlockResponse
    {
        [JsonPropertyName("allowed")] public bool Allowed { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("charged")] public int Charged { get; set; }
        [JsonPropertyName("needs")] public int Needs { get; set; }
        [JsonPropertyName("album_credits")] public int AlbumCredits { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("receipt")] public string? Receipt { get; set; }
        [JsonPropertyName("credits_for_sale")] public bool? CreditsForSale { get; set; }
    }

    public static async Task<UnlockAnswer> AskAsync(
        string key, string albumId, int collages, IReadOnlyList<string> photos,
        bool dryRun, CancellationToken ct = default)
    {
        // Collages is raised to at least 1, so a count of 0 or -3 is sent as 1.
        var request = new UnlockRequest
        {
            Key = key.Trim(),
            DeviceId = DeviceIdentity.DeviceId,
            AlbumId = albumId,
            Collages = Math.Max(1, collages),
            Photos = [.. photos],
            DryRun = dryRun
        };

        try
        {
            using var response = await Http.PostAsJsonAsync("/api/album/unlock/", request, Json, ct);
            // Status 5xx or 429 is treated as a passing fault and returned before the body is
            // read.
            if ((int)response.StatusCode >= 500 ||
                response.StatusCode is System.Net.HttpStatusCode.TooManyRequests)
                return UnlockAnswer.Offline(EngineStrings.TheServerIsBusyRightNowPleaseTryAgainInAFew);

            var body = await response.Content.ReadFromJsonAsync<UnlockResponse>(Json, ct);
            if (body is null)
                return UnlockAnswer.Offline(EngineStrings.TheServerGaveNoAnswer);

            if (body.Allowed)
            {
                // The signed receipt is what the app trusts, not this answer.
                var receipt = UnlockReceipt.Read(body.Receipt);
                // An allowed answer counts only if its receipt parses, is for this key and names
                // this album; otherwise the yes is turned into an offline failure.
                if (receipt is null || !receipt.IsFor(key) || receipt.AlbumId != albumId)
                {
                    ServiceHost.Note("Album unlock: an allowed answer without a valid signed receipt; not believed.");
                    return UnlockAnswer.Offline(EngineStrings.TheServerSAnswerCouldNotBeVerified);
                }
            }

            // For a refusal other than 402 or reason "needs_credit", the server message is used,
            // else the status is formatted in, e.g. 403 with no message gives TheServerSaidNoCode
            // with 403. A credit shortfall leaves Error null so callers can use Needs instead.
            var refusal = !body.Allowed
                && response.StatusCode is not System.Net.HttpStatusCode.PaymentRequired
                && body.Reason != "needs_credit"
                    ? body.Message ?? string.Format(EngineStrings.TheServerSaidNoCode, (int)response.StatusCode)
                    : null;

            // CreditsForSale falls back to true when the server omits it.
            return new UnlockAnswer(
                body.Allowed, body.Reason ?? "", body.Charged,
                body.Needs, body.AlbumCredits, false, refusal, body.Receipt,
                CreditsForSale: body.CreditsForSale ?? true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
                                  OperationCanceledException or JsonException or NotSupportedException)
        {
            ServiceHost.Error("Album unlock: network failure", ex);
            return UnlockAnswer.Offline(EngineStrings.CouldnTConnectToTheServerCheckYourInternet);
        }
    }
}

public sealed class UnlockedAlbums(string folder)
{
    /// <summary>
    /// These options keep default naming, so the file stores the Entry property names as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public sealed class Entry
    {
        public string Key { get; set; } = "";
        public string AlbumId { get; set; } = "";
        public DateTime At { get; set; }
        public string? Receipt { get; set; }
    }

    private string FilePath => Path.Combine(folder, "unlocked-albums.json");

    /// Is this album already unlocked for this key on this device? Decided by the
    /// photos in the signed receipt, not by the id it was stored under.
    public bool Contains(string key, string albumId, IReadOnlyList<string> photos)
        => photos.Count > 0
           && Load().Select(e => UnlockReceipt.Read(e.Receipt))
                    .Any(r => r is not null && r.IsFor(key) && r.Photos.Count > 0
                              && AlbumIdentity.SameAlbum(photos, r.Photos));

    public void Add(string key, string albumId, IReadOnlyList<string> photos, string? receipt)
    {
        // Add writes nothing when the receipt does not parse or an entry already covers these
        // photos for this key.
        if (UnlockReceipt.Read(receipt) is null || Contains(key, albumId, photos))
            return;
        var entries = Load();
        entries.Add(new Entry { Key = key, AlbumId = albumId, At = DateTime.UtcNow, Receipt = receipt });
        try
        {
            Directory.CreateDirectory(folder);
            // The whole list is rewritten each time; a write failure is only logged, so the caller
            // sees no error and the entry is lost.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, Json));
        }
        catch (Exception ex)
        {
            ServiceHost.Error("Unlocked albums: could not save", ex);
        }
    }

    private List<Entry> Load()
    {
        try
        {
            // A missing file, or JSON that deserializes to null, gives an empty list; a read or
            // parse failure also gives an empty list, so the next Add rewrites the file with only
            // the new entry.
            return !File.Exists(FilePath)
                ? []
                : JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            ServiceHost.Error("Unlocked albums: could not read", ex);
            return [];
        }
    }
}
