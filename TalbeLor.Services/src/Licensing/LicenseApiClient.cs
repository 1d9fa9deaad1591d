/*
 * Sends licence requests to the licence server as JSON POSTs and turns each reply into a result
 * value instead of an exception. Each endpoint builds its request from the caller's input plus
 * device and host details, posts it through the one static HttpClient, then sorts the reply three
 * ways. A 5xx or 429 is a transient server problem, a success status with a non-error body is
 * success, and anything else is a refusal carrying the server's ErrorText or a message with the
 * status code. Exceptions accepted by IsNetworkFailure become a "couldn't connect" result, and any
 * other exception propagates to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Licensing;

public sealed class LicenseApiClient : ILicenseApi
{
    // One shared client for the licence server, with a 15 s timeout.
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address("https://licensing.example")),
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading, so
    /// response fields bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- endpoints ----

    public async Task<ActivationResult> ActivateAsync(string key, string? code = null,
                                                       CancellationToken ct = default)
    {
        // The trimmed key is reused below as the stored record's Key, so the saved key is exactly
        // the one the server accepted.
        var request = new ActivateRequest
        {
            Key = key.Trim(),
            DeviceId = DeviceIdentity.DeviceId,
            DeviceName = DeviceIdentity.DeviceName,
            OsInfo = ServiceHost.OsInfo,
            AppVersion = ServiceHost.AppVersion,
            // A blank code goes out as null.
            Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
        };

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("/api/license/activate/", request, Json, ct);
            // Transient hiccup from the server → report it as unavailable, don't lock out legit users.
            if (IsServerHiccup(response.StatusCode))
            {
                // The status is checked before the body is read, so a 5xx or 429 reply never
                // reaches the JSON parse.
                ServiceHost.Note($"License activate: server returned {(int)response.StatusCode}.");
                return new ActivationResult(false, EngineStrings.TheServerIsBusyRightNowPleaseTryAgainInAFew, null,
                                            NetworkError: true);
            }

            ActivateResponse? data = await response.Content.ReadFromJsonAsync<ActivateResponse>(Json, ct);
            // The pattern also rejects a null body, such as a literal JSON null, so a bare 200
            // without content is not treated as success.
            if (response.IsSuccessStatusCode && data is { IsError: false })
            {
                // Missing fields fall back here: no email gives an empty string and no licence
                // type gives "full". GraceDays keeps the record's default of 7 because activation
                // does not copy it.
                var stored = new StoredLicense
                {
                    Key = request.Key, Email = data.Email ?? string.Empty, DeviceId = request.DeviceId,
                    LicenseType = data.LicenseType ?? "full",
                    MaxDevices = data.MaxDevices, ExpiresAt = data.ExpiresAt,
                    ProofToken = data.ProofToken, LastValidatedUtc = DateTime.UtcNow,
                };
                // Top up the entitlement from this body too, so the record
                // already reflects the plan + credits.
                stored.Apply(PlanInfo.From(data));
                return new ActivationResult(true, null, stored);
            }

            // For a 403 with a non-JSON body, the direct read throws JsonException and ends in the
            // network-failure branch. A 403 with a JSON body that has no ErrorText gives
            // ActivationFailedCode formatted with 403. CodeRequired is false when there is no
            // body.
            return new ActivationResult(false,
                data?.ErrorText ?? string.Format(EngineStrings.ActivationFailedCode, (int)response.StatusCode),
                null, CodeRequired: data?.CodeRequired ?? false, EmailHint: data?.EmailHint);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // The 15 s client timeout surfaces as TaskCanceledException, and a cancelled ct as
            // OperationCanceledException, so both end here rather than throwing.
            ServiceHost.Error("License activate: network failure", ex);
            return new ActivationResult(false,
                                        EngineStrings.CouldnTConnectToTheServerCheckYourInternet, null,
                                        NetworkError: true);
        }
    }

    /// <summary>POST /api/account/code/ — emails a sign-in code. True when accepted; on failure, the server's message.</summary>
    public async Task<(bool Ok, string? Error)> RequestCodeAsync(string email, CancellationToken ct = default)
    {
        var request = new CodeRequest { Email = email.Trim(), DeviceId = DeviceIdentity.DeviceId };

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("/api/account/code/", request, Json, ct);
            // Because this read goes through ReadOrNullAsync, an HTML error page gives null, and
            // the message falls back to the status code instead of the network-failure branch.
            CodeResponse? data = await ReadOrNullAsync<CodeResponse>(response, ct);
            if (response.IsSuccessStatusCode && data is { IsError: false }) return (true, null);

            ServiceHost.Note($"Sign-in code: server returned {(int)response.StatusCode}.");
            // The server's ErrorText wins when present. Without it, a 503 gives the busy message
            // and a 400 gives CouldnTSendTheCodeCode with 400.
            return (false, data?.ErrorText ?? (IsServerHiccup(response.StatusCode)
                ? EngineStrings.TheServerIsBusyRightNowPleaseTryAgainInAFew
                : string.Format(EngineStrings.CouldnTSendTheCodeCode, (int)response.StatusCode)));
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            ServiceHost.Error("Sign-in code: network failure", ex);
            return (false, EngineStrings.CouldnTConnectToTheServerCheckYourInternet);
        }
    }

    /// <summary>POST /api/account/signin/ — exchanges the emailed code for the account's key, bound to this device.</summary>
    public async Task<ActivationResult> SignInAsync(string email, string code, CancellationToken ct = default)
    {
        var request = new SignInRequest
        {
            Email = email.Trim(), Code = code.Trim(), DeviceId = DeviceIdentity.DeviceId,
            DeviceName = DeviceIdentity.DeviceName, OsInfo = ServiceHost.OsInfo, AppVersion = ServiceHost.AppVersion,
        };

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("/api/account/signin/", request, Json, ct);
            SignInResponse? data = await ReadOrNullAsync<SignInResponse>(response, ct);
            // Success also needs a non-blank Key, since the stored record is built on it. A 200
            // with no key falls through to the failure path and gives SignInFailedCode with 200
            // unless ErrorText is set.
            if (response.IsSuccessStatusCode && data is { IsError: false } && !string.IsNullOrWhiteSpace(data.Key))
            {
                // These defaults differ from activation: the type falls back to "credits", the
                // email to the trimmed request email, and GraceDays to 7.
                var stored = new StoredLicense
                {
                    Key = data.Key!, Email = data.Email ?? request.Email, DeviceId = request.DeviceId,
                    LicenseType = data.LicenseType ?? "credits", MaxDevices = data.MaxDevices, ExpiresAt = data.ExpiresAt,
                    GraceDays = data.GraceDays ?? 7,
                    ProofToken = data.ProofToken, LastValidatedUtc = DateTime.UtcNow,
                };
                // Top up the entitlement from this body too, so the record
                // already reflects the plan + credits.
                stored.Apply(PlanInfo.From(data));
                // A blank or whitespace notice is passed on as null.
                return new ActivationResult(true, null, stored, Notice: string.IsNullOrWhiteSpace(data.Notice) ? null : data.Notice);
            }

            ServiceHost.Note($"Sign-in: server returned {(int)response.StatusCode}.");
            // Unlike activation, the hiccup test runs after the body is read, so a 5xx reply that
            // has JSON still shows the server's ErrorText while NetworkError is set.
            bool hiccup = IsServerHiccup(response.StatusCode);
            return new ActivationResult(false,
                data?.ErrorText ?? (hiccup ? EngineStrings.TheServerIsBusyRightNowPleaseTryAgainInAFew : string.Format(EngineStrings.SignInFailedCode, (int)response.StatusCode)),
                null, NetworkError: hiccup);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            ServiceHost.Error("Sign-in: network failure", ex);
            return new ActivationResult(false,
                                        EngineStrings.CouldnTConnectToTheServerCheckYourInternet, null,
                                        NetworkError: true);
        }
    }

    /// <summary>Reads the body as JSON, or null when it isn't JSON (an HTML error page); needed because <c>ReadFromJsonAsync</c> throws rather than returning null on non-JSON content.</summary>
    private static async Task<T?> ReadOrNullAsync<T>(HttpResponseMessage response, CancellationToken ct) where T : class
    {
        try { return await response.Content.ReadFromJsonAsync<T>(Json, ct); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// The nonce is sent unchanged. LicenseGate later checks that the returned LicenseToken answers
    /// it, so this method only relays the token and does not verify it.
    /// </summary>
    public async Task<ValidationResult> ValidateAsync(string key, string? nonce = null, CancellationToken ct = default)
    {
        var request = new KeyDeviceRequest { Key = key.Trim(), DeviceId = DeviceIdentity.DeviceId, Nonce = nonce };

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("/api/license/validate/", request, Json, ct);

            // A 5xx or 429 must come out as NetworkError and not Invalid, because LicenseGate
            // deletes the stored licence on Invalid but falls back to offline grace on
            // NetworkError.
            if (IsServerHiccup(response.StatusCode))
            {
                ServiceHost.Note($"License validate: server returned {(int)response.StatusCode}; falling back to offline grace.");
                return new ValidationResult(ValidationOutcome.NetworkError, null, null);
            }

            ValidateResponse? data = await response.Content.ReadFromJsonAsync<ValidateResponse>(Json, ct);
            // Here success means the Valid flag, not IsError. A 200 with Valid false or a null
            // body falls through to Invalid.
            if (response.IsSuccessStatusCode && data is { Valid: true })
                return new ValidationResult(ValidationOutcome.Valid, data.LicenseType, data.ExpiresAt,
                                            null, data.GraceDays, data.ProofToken, data.ProofPartialUpdate,
                                            data.IsPublisher, PlanInfo.From(data), data.Email,
                                            data.LicenseToken);

            // Every other reply, including a 401 or 404 with a JSON body, is Invalid. LicenseGate
            // answers that by deleting the stored licence, so only 5xx, 429 and network failures
            // are spared.
            return new ValidationResult(ValidationOutcome.Invalid, data?.LicenseType, data?.ExpiresAt,
                                        data?.ErrorText ?? EngineStrings.TheLicenseIsNotValidForThisDevice);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // A JSON parse failure on a non-hiccup reply also lands here and is treated as offline
            // rather than as a revocation.
            ServiceHost.Error("License validate: network failure (falling back to offline grace)", ex);
            return new ValidationResult(ValidationOutcome.NetworkError, null, null);
        }
    }

    public async Task<(bool Ok, string? Error)> DeactivateAsync(string key, CancellationToken ct = default)
    {
        var request = new KeyDeviceRequest { Key = key.Trim(), DeviceId = DeviceIdentity.DeviceId };

        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync("/api/license/deactivate/", request, Json, ct);

            // The status is tested before the body is read, just as in ActivateAsync and
            // ValidateAsync.
            if (IsServerHiccup(response.StatusCode))
            {
                ServiceHost.Note($"License deactivate: server returned {(int)response.StatusCode}.");
                return (false, EngineStrings.TheServerIsBusyRightNowPleaseTryAgainInAFew);
            }

            DeactivateResponse? data = await response.Content.ReadFromJsonAsync<DeactivateResponse>(Json, ct);
            if (response.IsSuccessStatusCode && data is { IsError: false }) return (true, null);

            // A JSON body without ErrorText gives DeactivationFailedCode with the status code. A
            // non-JSON body throws on the direct read and ends in the network-failure branch.
            return (false, data?.ErrorText
                ?? string.Format(EngineStrings.DeactivationFailedCode, (int)response.StatusCode));
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            ServiceHost.Error("License deactivate: network failure", ex);
            return (false, EngineStrings.CouldnTConnectToTheServer);
        }
    }

    // ---- plumbing ----

    /// <summary>True when the server's having a moment (5xx / 429) rather than saying "no."</summary>
    private static bool IsServerHiccup(System.Net.HttpStatusCode status) =>
        (int)status >= 500 || status == System.Net.HttpStatusCode.TooManyRequests;

    /// <summary>
    /// JsonException and NotSupportedException are included so that a malformed or non-JSON body
    /// read directly in activate, validate or deactivate becomes a network-failure result instead
    /// of escaping. Caller cancellation is folded in too, so a cancelled call returns a result
    /// rather than throwing.
    /// </summary>
    private static bool IsNetworkFailure(Exception ex) => ex is HttpRequestException or TaskCanceledException
                                                            or OperationCanceledException or JsonException or NotSupportedException;
}
