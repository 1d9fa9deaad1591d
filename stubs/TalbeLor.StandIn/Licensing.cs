// Stand-in for the licence server (licensing.example): validate, activate, account code and
// sign-in, deactivate and album unlock. It always refuses: no key, licence or album passes here.
namespace TalbeLor.StandIn;

internal static class Licensing
{
    private const string Refusal = "This is the stand-in licence server: it accepts no licence.";

    public static void Map(WebApplication app)
    {
        foreach (var path in new[] { "/api/license/activate/", "/api/license/deactivate/", "/api/account/code/", "/api/account/signin/" })
            app.MapPost(path, () => Results.Json(new { status = "error", message = Refusal }, StandInServer.Snake, statusCode: 403));
        app.MapPost("/api/license/validate/", () =>
            Results.Json(new { valid = false, status = "error", message = Refusal }, StandInServer.Snake, statusCode: 403));
        app.MapPost("/api/album/unlock/", () =>
            Results.Json(new { allowed = false, reason = "refused", message = Refusal }, StandInServer.Snake, statusCode: 403));
    }
}
