using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalbeLor.Services.Updates;

/// <summary>Asks the update server for the newest release for this platform and compares it with the running version.</summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address(ServiceHost.BaseUrl)),
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The platform the releases are built for: "windows", "macos" or "linux".</summary>
    public static string Platform =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// GET /api/update/ — the newest release. It is offered only when its version is above
    /// <see cref="ServiceHost.AppVersion"/>; no release (204) means up to date.
    /// </summary>
    public async Task<(UpdateCheck State, UpdateInfo? Found)> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await Http.GetAsync("/api/update/?platform=" + Platform
                + "&version=" + Uri.EscapeDataString(ServiceHost.AppVersion), ct);
            if (response.StatusCode == HttpStatusCode.NoContent) return (UpdateCheck.UpToDate, null);
            if (!response.IsSuccessStatusCode)
            {
                ServiceHost.Note($"Update check: server returned {(int)response.StatusCode}.");
                return (UpdateCheck.Failed, null);
            }

            var release = await response.Content.ReadFromJsonAsync<Release>(Json, ct);
            if (release is null || !Version.TryParse(release.Version, out var newest))
                return (UpdateCheck.Failed, null);
            // A running version that can't be read is taken as older than any release.
            if (Version.TryParse(ServiceHost.AppVersion, out var running) && newest <= running)
                return (UpdateCheck.UpToDate, null);
            return (UpdateCheck.Available,
                new UpdateInfo(release.Version, release.DownloadUrl ?? "", release.ReleaseNotes ?? "", release.Forced));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            ServiceHost.Error("Update check failed", e);
            return (UpdateCheck.Failed, null);
        }
    }

    private sealed class Release
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
        [JsonPropertyName("release_notes")] public string? ReleaseNotes { get; set; }
        [JsonPropertyName("forced")] public bool Forced { get; set; }
    }
}
