// Stand-in for the shop (shop.example): GET /api/offer/ answers the offer in offer.json of the data
// folder, as it is written there, or no offer.
namespace TalbeLor.StandIn;

internal static class Shop
{
    public static void Map(WebApplication app, string data) =>
        app.MapGet("/api/offer/", () =>
        {
            var offer = Path.Combine(data, "offer.json");
            return File.Exists(offer)
                ? Results.Text(File.ReadAllText(offer), "application/json")
                : Results.Json(new { active = false });
        });
}
