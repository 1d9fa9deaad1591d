namespace TalbeLor.Services.Licensing;

/// <summary>The licence server's calls the gate makes; <see cref="LicenseApiClient"/> is the real one.</summary>
public interface ILicenseApi
{
    /// <summary>POST /api/license/activate/ — binds a key to this device, with the emailed code when the server asked for one.</summary>
    Task<ActivationResult> ActivateAsync(string key, string? code = null, CancellationToken ct = default);

    /// <summary>POST /api/account/code/ — emails a sign-in code to the account's address.</summary>
    Task<(bool Ok, string? Error)> RequestCodeAsync(string email, CancellationToken ct = default);

    /// <summary>POST /api/account/signin/ — exchanges the emailed code for the account's key.</summary>
    Task<ActivationResult> SignInAsync(string email, string code, CancellationToken ct = default);

    /// <summary>POST /api/license/validate/ — the server's verdict on a key, with a signed licence answering the nonce.</summary>
    Task<ValidationResult> ValidateAsync(string key, string? nonce = null, CancellationToken ct = default);
}
