using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Licensing;

/// <summary>Where a license check landed.</summary>
public enum GateOutcome
{
    /// <summary>Licensed. Use the app.</summary>
    Valid,

    /// <summary>No license on this machine. Show activation.</summary>
    NeedsActivation,

    /// <summary>Server unreachable, within the offline grace. Let them in.</summary>
    OfflineGrace,

    /// <summary>Server unreachable, grace spent. Ask them to go online.</summary>
    GraceExpired,
}

/// <summary>Outcome for the UI. On OfflineGrace, <see cref="License"/> is the cached record.</summary>
public sealed record GateResult(GateOutcome Outcome, StoredLicense? License, string? Message);

/// <summary>Validates the cached license on startup. <see cref="CheckAsync"/> is the common path.</summary>
public sealed class LicenseGate
{
    private ILicenseApi _api;
    private LicenseStore _store;

    public LicenseGate(ILicenseApi api, LicenseStore store, Func<DateTime>? clock = null, ClockGuard? guard = null)
    {
        _api   = api;
        _store = store;
        _now   = clock ?? (() => DateTime.UtcNow);
        // The clock guard keeps its state beside the licence file, in the same directory.
        _guard = guard ?? new ClockGuard((Path.GetDirectoryName(_store.FilePath))!);
    }

    /// <summary>The current UTC time; the machine's clock unless another is passed in.</summary>
    private readonly Func<DateTime> _now;

    /// <summary>Keeps the offline check from trusting a clock that was set back.</summary>
    private readonly ClockGuard _guard;

    /// <summary>
    /// Full gate: validates against the server, and falls back to the offline path
    /// when the server can't be reached.
    /// </summary>
    public async Task<GateResult> CheckAsync()
    {
        StoredLicense? stored = _store.Load();
        if (stored is null) return new GateResult(GateOutcome.NeedsActivation, null, null);

        // A new nonce per check; the signed answer must echo it, so an older captured answer
        // cannot be accepted.
        string nonce = NewNonce();
        ValidationResult result = await _api.ValidateAsync(stored.Key, nonce);

        switch (result.Outcome)
        {
            case ValidationOutcome.Valid:
                // Valid is not enough: the answer has to carry a signed licence
                // for this device.
                if (!Take(stored, result, nonce))
                {
                    ServiceHost.Note("License validate: the answer carried no valid signed licence; treated as offline.");
                    // An unsigned or mismatched Valid answer is treated like an unreachable
                    // server, not a revocation, so the licence is kept.
                    return Offline(stored);
                }
                // Saved only after Take succeeded, so the file always holds a verified token.
                _store.Save(stored);
                return new GateResult(GateOutcome.Valid, stored, null);

            case ValidationOutcome.NetworkError:
                // Offline, or the server is down: fall back to the cached licence.
                return Offline(stored);

            // Invalid (and any other outcome) deletes the licence for good; the user must activate
            // again.
            default:
                // The server took the key away, or this device was removed. The
                // offline grace does not cover a device change.
                _store.Delete();
                return new GateResult(GateOutcome.NeedsActivation, null,
                                      result.Error ?? EngineStrings.YourLicenseIsNoLongerValidEnterAValidKey);
        }
    }

    /// <summary>
    /// Offline verification, for when the server can't be reached. Confirms the signed claims,
    /// the device and the date, nothing else. The signed claims come from the
    /// server's <see cref="ValidationResult.Token"/>; without one there is nothing to trust.
    /// </summary>
    public GateResult Offline(StoredLicense? stored = null)
    {
        // With no record passed in, it reloads from disk, so the UI can call this on its own.
        stored ??= _store.Load();
        if (stored == null) return new GateResult(GateOutcome.NeedsActivation, null, null);

        // The date has to fit both the signed claims and the clock guard, so a clock
        // set back cannot stretch the grace.
        DateTime now       = _now();
        LicenseClaims? claims = LicenseClaims.Read(stored.Token);
        // A missing token or one issued for another key or device never gets the grace, even if
        // the dates would fit.
        if (claims == null || !claims.IsFor(stored.Key, DeviceIdentity.DeviceId))
            return new GateResult(GateOutcome.GraceExpired, stored, EngineStrings.ConnectToTheInternetOnceToCheckYourLicence);

        // Both must pass: the signed claims bound the grace, and the guard rejects a date earlier
        // than one already seen.
        if (!claims.CoversOffline(now) || !_guard.Allows(now))
            return new GateResult(GateOutcome.GraceExpired, stored,
                EngineStrings.CouldnTValidateOnlineAndTheOfflineGrace);

        // Keep the record in step with the signed token it stands on.
        stored.ApplySigned(claims);
        // Recording this time moves the guard forward, so a later check cannot pass with an
        // earlier date.
        _guard.See(now);
        return new GateResult(GateOutcome.OfflineGrace, stored, null);
    }

    // ---- acquiring a licence ----

    /// <summary>Explicit activation (user pasted a key). Returns the verdict, and saves on success.</summary>
    public async Task<ActivationResult> ActivateAsync(string key, string? code = null)
    {
        ActivationResult result = await _api.ActivateAsync(key, code);
        return await KeepAsync(result, EngineStrings.ActivationFailed);
    }

    /// <summary>Emails a sign-in code to an account's address. True when sent; otherwise the error to show.</summary>
    public Task<(bool Ok, string? Error)> RequestCodeAsync(string email) => _api.RequestCodeAsync(email);

    /// <summary>Exchanges the emailed code for the account's key, bound to this device, and saves it once verified.</summary>
    public async Task<ActivationResult> SignInAsync(string email, string code)
    {
        ActivationResult result = await _api.SignInAsync(email, code);
        return await KeepAsync(result, EngineStrings.SignInFailed);
    }

    /// <summary>Trusts a successful sign-in or activation only once a validate answer carries a signed licence for it.</summary>
    private async Task<ActivationResult> KeepAsync(ActivationResult result, string failed)
    {
        // A failure always carries a message, falling back to the generic text passed in.
        if (!result.Success || result.License == null)
            return result with { Success = false, Error = result.Error ?? failed };

        StoredLicense license = result.License;
        string nonce = NewNonce();
        ValidationResult validation = await _api.ValidateAsync(license.Key, nonce);
        // A successful activation is dropped unless a nonce-bound validate answer follows it;
        // nothing is saved in that case.
        if (validation.Outcome != ValidationOutcome.Valid || !Take(license, validation, nonce))
            return result with { Success = false, License = null,
                Error = EngineStrings.TheLicenceCouldNotBeVerified };

        _store.Save(license);
        return result;
    }

    /// <summary>
    /// Fresh state for the account page, best effort. Null is a refusal or a dead
    /// connection, and the entitlement already on disk stands.
    /// </summary>
    public async Task<StoredLicense?> RefreshAsync()
    {
        string nonce = NewNonce();
        StoredLicense? stored = _store.Load();
        // Set only when stored is not null, and read only after the assignment inside the
        // condition.
        ValidationResult result = default!;
        if (stored is null ||
            (result = await _api.ValidateAsync(stored.Key, nonce)) is not { Outcome: ValidationOutcome.Valid } ||
            !Take(stored, result, nonce))
            return null;
        _store.Save(stored);
        return stored;
    }

    // ---- the signed licence ----

    /// <summary>
    /// Takes the signed licence the server answered with into the record, and only then:
    /// the signature, the device, the nonce and the date are all checked. The token is
    /// kept whole: the next offline check re-reads the signature from it.
    /// </summary>
    private bool Take(StoredLicense license, ValidationResult result, string nonce)
    {
        // Every check must pass before anything is written, so a rejected answer leaves the record
        // untouched.
        LicenseClaims? claims = LicenseClaims.Read(result.Token);
        if (claims == null || !claims.IsFor(license.Key, DeviceIdentity.DeviceId) ||
            !claims.Answers(nonce) || !claims.CoversOffline(_now()))
            return false;

        // The raw token is stored so the offline path can check its signature again later.
        license.Token                = result.Token;
        license.ApplySigned(claims);
        // A missing proof token keeps the previous one, not null.
        license.ProofToken           = result.ProofToken ?? license.ProofToken;
        license.ProofPartialUpdate   = result.ProofPartialUpdate;
        license.LastValidatedUtc     = _now();
        // The guard sees every verified time, giving the offline check a floor to compare against.
        _guard.See(_now());
        return true;
    }

    // ---- helpers ----

    /// <summary>A fresh, unguessable nonce for the validate call. The signed licence must answer it, so an older licence can't be replayed.</summary>
    internal static string NewNonce() =>
        LicenseSignature.ToBase64Url(RandomNumberGenerator.GetBytes(18));

    /// <summary>A loose test for "almost an address": at least five characters, an @ and a dot, no spaces.</summary>
    public static bool LooksLikeEmail(string value) =>
        value.Length >= 5 && value.Contains('@') && value.Contains('.') && !value.Contains(' ');
}
