// Stand-in for the update server (vendor.example): GET /api/update/ answers the newest release
// listed in releases.json of the data folder for the asking platform, or 204 when there is none.
using System.Text.Json.Serialization;

namespace TalbeLor.StandIn;

internal static class Updates
{
    /// <summary>One line of releases.json; a release naming no platform is for every platform.</summary>
    private sealed record Release(string Version, string? Platform, string? DownloadUrl, string? ReleaseNotes, bool Forced);

    public static void Map(WebApplication app, string data) =>
        app.MapGet("/api/update/", (string? platform) =>
        {
            var path = Path.Combine(data, "releases.json");
            var releases = File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<List<Release>>(File.ReadAllText(path), StandInServer.Snake) ?? []
                : [];
            var newest = releases
                .Where(r => Version.TryParse(r.Version, out _) && (r.Platform is null || string.Equals(r.Platform, platform, StringComparison.OrdinalIgnoreCase)))
                .MaxBy(r => Version.Parse(r.Version));
            return newest is null ? Results.NoContent() : Results.Json(newest, StandInServer.Snake);
        });
}
