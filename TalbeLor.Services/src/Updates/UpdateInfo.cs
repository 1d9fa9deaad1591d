namespace TalbeLor.Services.Updates;

/// <summary>An available update from the distribution manifest.</summary>
public sealed record UpdateInfo(
    string Version,
    string DownloadUrl,
    string ReleaseNotes,
    bool Forced);
