namespace TalbeLor.Services.Support;

/// <summary>A problem report: who asks, about what, and the app, system and key it happened on.</summary>
public sealed class SupportTicket
{
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Message { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string OsInfo { get; init; } = "";
    public string? LicenseKey { get; init; }
}
