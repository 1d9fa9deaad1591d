// Stand-in for the support desk (vendor.example): POST /api/support/tickets/ keeps the ticket as a
// file in the data folder and acknowledges it.
using System.Text.Json;

namespace TalbeLor.StandIn;

internal static class Support
{
    public static void Map(WebApplication app, string data) =>
        app.MapPost("/api/support/tickets/", (JsonElement ticket) => StandInServer.Locked(() =>
        {
            Directory.CreateDirectory(data);
            var id = Directory.GetFiles(data, "*.json").Length + 1;
            StandInServer.Write(Path.Combine(data, $"{id}.json"), ticket);
            return Results.Json(new { status = "ok", id }, StandInServer.Camel);
        }));
}
