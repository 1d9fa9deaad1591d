namespace TalbeLor.Services.Licensing;

/// <summary>Body of POST /api/account/signin/ — the emailed code, exchanged for the account's key on this device.</summary>
internal sealed class SignInRequest
{
    public string Email { get; init; } = "";
    public string Code { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string OsInfo { get; init; } = "";
    public string AppVersion { get; init; } = "";
}
