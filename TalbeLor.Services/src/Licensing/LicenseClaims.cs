using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// The claims of the signed licence the server answers a validate call with: whose key on which
/// device, the nonce it answers, when it was issued, and the entitlement it carries.
/// </summary>
public sealed class LicenseClaims
{
    /// <summary>How far the local clock may run behind the server's before a fresh licence reads as not yet issued.</summary>
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(10);

    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = "";
    [JsonPropertyName("nonce")] public string? Nonce { get; init; }
    [JsonPropertyName("issued_at")] public DateTime IssuedAt { get; init; }
    [JsonPropertyName("email")] public string Email { get; init; } = "";
    [JsonPropertyName("license_type")] public string LicenseType { get; init; } = "full";
    [JsonPropertyName("plan")] public string Plan { get; init; } = "";
    [JsonPropertyName("unlimited")] public bool Unlimited { get; init; }
    [JsonPropertyName("album_credits")] public int AlbumCredits { get; init; }
    [JsonPropertyName("plan_ends_at")] public DateTime? PlanEndsAt { get; init; }
    [JsonPropertyName("expires_at")] public DateTime? LicenceExpiresAt { get; init; }
    [JsonPropertyName("is_publisher")] public bool IsPublisher { get; init; }
    [JsonPropertyName("grace_days")] public int GraceDays { get; init; } = 7;

    /// <summary>The claims of a signed licence token; null without one or when its signature does not hold.</summary>
    public static LicenseClaims? Read(string? token) => LicenseSignature.Read<LicenseClaims>(token);

    /// <summary>Whether the licence was issued for this key on this device.</summary>
    public bool IsFor(string key, string deviceId) =>
        string.Equals(Key, key.Trim(), StringComparison.Ordinal) && string.Equals(DeviceId, deviceId, StringComparison.Ordinal);

    /// <summary>Whether the licence answers the nonce this check sent, so an older answer can't be replayed.</summary>
    public bool Answers(string nonce) =>
        Nonce is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(Nonce), Encoding.UTF8.GetBytes(nonce));

    /// <summary>
    /// Whether the app may run on this licence at <paramref name="now"/> without the server: not
    /// before it was issued, within its grace days after, and not past the licence's own end.
    /// </summary>
    public bool CoversOffline(DateTime now) =>
        now >= IssuedAt - Skew && now <= IssuedAt.AddDays(GraceDays) && !(LicenceExpiresAt <= now);
}
