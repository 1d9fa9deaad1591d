namespace TalbeLor.Services.Licensing;

/// <summary>Body of POST /api/license/activate/ — a key to bind to this device.</summary>
internal sealed class ActivateRequest
{
    public string Key { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string OsInfo { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string? Code { get; init; }
}
