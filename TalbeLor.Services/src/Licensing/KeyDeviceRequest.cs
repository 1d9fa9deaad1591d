namespace TalbeLor.Services.Licensing;

/// <summary>Body of POST /api/license/validate/ and /deactivate/ — a key and this device; validate also sends the nonce its signed answer must echo.</summary>
internal sealed class KeyDeviceRequest
{
    public string Key { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string? Nonce { get; init; }
}
