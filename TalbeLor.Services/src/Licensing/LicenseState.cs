using System.Text.Json.Serialization;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// Whoever runs the editor: the licence record once it has been validated, or
/// nothing. <see cref="Current"/> is process state the engine reads.
/// </summary>
public static class LicenseState
{
    /// <summary>
    /// Null until the gate accepts a licence; every property below reads "no licence" as limited,
    /// except CreditsForSale.
    /// </summary>
    public static StoredLicense? Current { get; set; }

    /// <summary>Whether the current licence is the publisher's own.</summary>
    public static bool IsPublisher => Current?.IsPublisher ?? false;

    /// <summary>Everything open: a full licence, or a subscription's plan.</summary>
    public static bool Unlimited => Current?.IsUnlimited ?? false;

    /// <summary>Album credits left in the current plan (0 without one).</summary>
    public static int AlbumCredits => Current?.AlbumCredits ?? 0;

    /// <summary>Whether credit pricing is on: then exports draw on credits and upgrading means buying more of them.</summary>
    public static bool CreditsForSale => Current?.CreditsForSale ?? true;
}

/// <summary>
/// What's known about the last valid activation, including the signed licence
/// taken from the last validate answer.
/// </summary>
public sealed class StoredLicense
{
    public string  Key             { get; set; } = "";
    public string  Email           { get; set; } = "";
    public string  DeviceId        { get; set; } = "";
    public string  LicenseType     { get; set; } = "full";

    public int     MaxDevices      { get; set; }
    public DateTime? ExpiresAt     { get; set; }

    /// <summary>Days the gate lets the app run on cached grace alongside locally-checkable signature + date. Default a week.</summary>
    public int     GraceDays       { get; set; } = 7;

    /// <summary>When the server last confirmed the licence, UTC.</summary>
    public DateTime LastValidatedUtc { get; set; }

    /// <summary>From the validate/activate response.</summary>
    public string? ProofToken      { get; set; }

    public bool    ProofPartialUpdate { get; set; }

    /// <summary>The publisher's own licence.</summary>
    public bool    IsPublisher     { get; set; }

    // ---- product plan (server-issued) ----

    /// <summary>The current plan; empty without one.</summary>
    public string  Plan            { get; set; } = "";

    /// <summary>Unlimited access under the current plan.</summary>
    public bool    Unlimited       { get; set; }

    /// <summary>Album credits left in the current billing period (0 without one).</summary>
    public int     AlbumCredits    { get; set; }

    /// <summary>When the current billing window closes.</summary>
    public DateTime? PlanEndsAt    { get; set; }

    /// <summary>Whether this installation sells album credits: when on, exports draw on them and upgrading means buying more of the same. Cached from the server; a record saved before the flag existed reads it as on.</summary>
    public bool    CreditsForSale  { get; set; } = true;

    /// <summary>The signed licence from the last validate answer; the offline check re-reads it.</summary>
    public string? Token           { get; set; }

    /// <summary>Copies the signed claims into the record.</summary>
    public void ApplySigned(LicenseClaims claims)
    {
        // Signed claims overwrite every entitlement field, so unsigned response values for these
        // never outlast a successful Take.
        Email        = claims.Email;
        LicenseType  = claims.LicenseType;
        Plan         = claims.Plan;
        Unlimited    = claims.Unlimited;
        AlbumCredits = claims.AlbumCredits;
        PlanEndsAt   = claims.PlanEndsAt;
        ExpiresAt    = claims.LicenceExpiresAt;
        IsPublisher  = claims.IsPublisher;
        GraceDays    = claims.GraceDays;
    }

    /// <summary>Unlimited access: the plan's flag when there is a plan, otherwise a full or nfr licence.</summary>
    [JsonIgnore]
    public bool IsUnlimited =>
        !string.IsNullOrEmpty(Plan) ? Unlimited : LicenseType is "full" or "nfr";

    /// <summary>Takes the plan from a result that carries one.</summary>
    public void Apply(PlanInfo? plan)
    {
        // A null plan leaves the current entitlement as it is, rather than clearing it.
        if (plan == null) return;
        Plan           = plan.Plan;
        Unlimited      = plan.Unlimited;
        AlbumCredits   = plan.AlbumCredits;
        PlanEndsAt     = plan.EndsAt;
        // CreditsForSale comes only from the plan, never from the signed claims, so ApplySigned
        // leaves it unchanged.
        CreditsForSale = plan.CreditsForSale;
    }
}
