using System;
using System.Text.Json.Serialization;
using TalbeLor.Core;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// Plan snapshot -- "where am I, what am I allowed". Carried by the
/// activate/validate/sign-in responses. <see cref="CreditsForSale"/>
/// decides whether the app shows the restock pitch at the empty state
/// or the informational one.
/// </summary>
public sealed record PlanInfo(
    string Plan, bool Unlimited, int AlbumCredits, DateTime? EndsAt,
    bool CreditsForSale = true)
{
    /// <summary>
    /// Returns null both for a null payload and for one with no plan name.
    /// </summary>
    internal static PlanInfo? From(PlanFields? fields)
    {
        // A missing or empty plan name means the reply carried no plan snapshot, so callers get
        // null rather than a PlanInfo with default quota values.
        if (string.IsNullOrEmpty(fields?.Plan)) return null;
        // A reply that omits credits_for_sale is read as true, so the restock pitch is the default
        // at the empty state.
        return new PlanInfo(
            fields.Plan, fields.Unlimited, fields.AlbumCredits, fields.PlanEndsAt,
            fields.CreditsForSale ?? true);
    }
}

/// <summary>Outcome of <see cref="ILicenseApi.ActivateAsync"/>.</summary>
public sealed record ActivationResult(
    bool Success,
    string? Error,
    StoredLicense? License,
    bool NetworkError = false,
    // Set together on failure the app can recover on-device: the one-time
    // code box (key lookup), an emailed-code prompt (seat cap), or the
    // click-the-link notice (device change). Error may be null then --
    // callers show the notice instead.
    bool CodeRequired = false,
    string? EmailHint = null,
    string? Notice = null);

/// <summary>Outcome of <see cref="ILicenseApi.ValidateAsync"/>.</summary>
public sealed record ValidationResult(
    ValidationOutcome Outcome,
    string? LicenseType,
    DateTime? ExpiresAt,
    string? Error = null,
    int? GraceDays = null,
    string? ProofToken = null,
    bool ProofPartialUpdate = false,
    // Author seat: this Pro licence may run TalbeLor Publisher.
    bool IsPublisher = false,
    // Plan snapshot for the backup quota -- see PlanInfo.
    PlanInfo? Plan = null,
    string? Email = null,
    string? Token = null);

// --- wire payloads ---------------------------------------------------------

internal abstract class PlanFields : ApiResponse
{
    [JsonPropertyName("plan")] public string? Plan { get; set; }
    [JsonPropertyName("unlimited")] public bool Unlimited { get; set; }
    /// <summary>
    /// Non-nullable, so an absent field deserializes as 0 and the snapshot then reports no album
    /// credits.
    /// </summary>
    [JsonPropertyName("album_credits")] public int AlbumCredits { get; set; }
    [JsonPropertyName("plan_ends_at")] public DateTime? PlanEndsAt { get; set; }
    /// <summary>
    /// Nullable so an absent field can be told apart from an explicit false; PlanInfo.From turns
    /// absent into true.
    /// </summary>
    [JsonPropertyName("credits_for_sale")] public bool? CreditsForSale { get; set; }
}
internal sealed class ActivateResponse : PlanFields
{
    [JsonPropertyName("max_devices")] public int MaxDevices { get; set; }
    [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; set; }
    [JsonPropertyName("license_type")] public string? LicenseType { get; set; }
    [JsonPropertyName("proof_token")] public string? ProofToken { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    // On a seat-cap rejection: an emailed code may be requested for this key.
    [JsonPropertyName("code_required")] public bool CodeRequired { get; set; }
    [JsonPropertyName("email_hint")] public string? EmailHint { get; set; }
}
internal sealed class ValidateResponse : PlanFields
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    [JsonPropertyName("license_type")] public string? LicenseType { get; set; }
    [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// Nullable so a reply without grace_days stays null in ValidationResult instead of becoming
    /// zero days.
    /// </summary>
    [JsonPropertyName("grace_days")] public int? GraceDays { get; set; }
    [JsonPropertyName("proof_token")] public string? ProofToken { get; set; }
    [JsonPropertyName("proof_partial_update")]
        public bool ProofPartialUpdate { get; set; }
    [JsonPropertyName("is_publisher")] public bool IsPublisher { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    /// <summary>
    /// Surfaces as ValidationResult.Token.
    /// </summary>
    [JsonPropertyName("license_token")] public string? LicenseToken { get; set; }
}
/// <summary>
/// Carries only the common ApiResponse fields; the caller needs no more than success or error.
/// </summary>
internal sealed class DeactivateResponse : ApiResponse { }

internal sealed class CodeResponse : ApiResponse { }

internal sealed class SignInResponse : PlanFields
{
    /// <summary>
    /// The licence key returned by email sign-in, for a sign-in that starts without one.
    /// </summary>
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("license_type")] public string? LicenseType { get; set; }
    [JsonPropertyName("expires_at")] public DateTime? ExpiresAt { get; set; }
    [JsonPropertyName("max_devices")] public int MaxDevices { get; set; }
    [JsonPropertyName("grace_days")] public int? GraceDays { get; set; }
    [JsonPropertyName("proof_token")] public string? ProofToken { get; set; }
    /// <summary>
    /// Device-change notice; it can be set while Error is null, as ActivationResult describes.
    /// </summary>
    [JsonPropertyName("notice")] public string? Notice { get; set; }
}
