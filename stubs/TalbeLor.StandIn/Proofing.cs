// Stand-in for the proofing server (vendor.example): a session is made from the uploaded spreads
// and answers its id, token and link; its status, revision uploads and "sent to print" are kept in
// the data folder, one folder per session. Any proofing key is taken; a request without one is refused.
using System.Security.Cryptography;

namespace TalbeLor.StandIn;

internal static class Proofing
{
    private sealed class Session
    {
        public int SessionId { get; set; }
        public string Token { get; set; } = "";
        public string Title { get; set; } = "";
        public string ClientEmail { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string PhotographerEmail { get; set; } = "";
        public string PhotographerName { get; set; } = "";
        public int Revision { get; set; } = 1;
        public string Status { get; set; } = "sent";
        public SortedDictionary<int, SpreadReview> Spreads { get; set; } = [];
    }

    /// <summary>The client's word on one spread; the stand-in has no client, so it stays pending.</summary>
    private sealed record SpreadReview(int Order, string Status, List<string> Comments, string Note, List<object> Requests);

    public static void Map(WebApplication app, string data)
    {
        string SessionFile(string token) => Path.Combine(data, Path.GetFileName(token), "session.json");
        Session? Load(string token) => StandInServer.Read<Session>(SessionFile(token));

        app.MapPost("/api/proofing/sessions/", async (HttpRequest request) =>
        {
            if (!Authorised(request)) return Results.Json(new { message = "A proofing key is needed." }, statusCode: 401);
            var form = await request.ReadFormAsync();
            var session = new Session
            {
                Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                Title = form["title"].ToString(), ClientEmail = form["client_email"].ToString(), ClientName = form["client_name"].ToString(),
                PhotographerEmail = form["photographer_email"].ToString(), PhotographerName = form["photographer_name"].ToString(),
            };
            await StoreSpreadsAsync(form, session, Path.GetDirectoryName(SessionFile(session.Token))!);
            StandInServer.Locked(() =>
            {
                session.SessionId = Directory.GetDirectories(data).Length;
                StandInServer.Write(SessionFile(session.Token), session);
                return session;
            });
            return Results.Json(new { session.SessionId, session.Token, ProofUrl = $"{StandInServer.Base(request)}/proof/{session.Token}/",
                                      Spreads = session.Spreads.Count }, StandInServer.Camel);
        });

        app.MapGet("/api/proofing/sessions/{token}/", (HttpRequest request, string token) =>
            !Authorised(request) ? Results.Json(new { message = "A proofing key is needed." }, statusCode: 401)
            : StandInServer.Locked(() => Load(token)) is not { } session ? Results.NotFound()
            : Results.Json(new { session.Revision, session.Status, Spreads = session.Spreads.Values }, StandInServer.Camel));

        app.MapPost("/api/proofing/sessions/{token}/revisions/", async (HttpRequest request, string token) =>
        {
            if (!Authorised(request)) return Results.Json(new { message = "A proofing key is needed." }, statusCode: 401);
            if (StandInServer.Locked(() => Load(token)) is not { } session) return Results.NotFound();
            var form = await request.ReadFormAsync();
            // A whole revision replaces every spread; a partial one only those it brings.
            if (form["partial"] != "true") session.Spreads.Clear();
            session.Revision++;
            session.Status = "sent";
            await StoreSpreadsAsync(form, session, Path.GetDirectoryName(SessionFile(token))!);
            StandInServer.Locked(() => { StandInServer.Write(SessionFile(token), session); return session; });
            return Results.Json(new { session.Revision, Spreads = session.Spreads.Count }, StandInServer.Camel);
        });

        app.MapPost("/api/proofing/sessions/{token}/printed/", (HttpRequest request, string token) => StandInServer.Locked(() =>
        {
            if (!Authorised(request)) return Results.Json(new { message = "A proofing key is needed." }, statusCode: 401);
            if (Load(token) is not { } session) return Results.NotFound();
            session.Status = "printed";
            StandInServer.Write(SessionFile(token), session);
            return Results.Json(new { session.Status }, StandInServer.Camel);
        }));
    }

    private static bool Authorised(HttpRequest request) =>
        request.Headers.Authorization.ToString() is { Length: > 7 } bearer && bearer.StartsWith("Bearer ", StringComparison.Ordinal)
        && bearer[7..].Trim().Length > 0;

    /// <summary>Keeps each uploaded spread_N picture under the revision's folder and marks that spread pending.</summary>
    private static async Task StoreSpreadsAsync(IFormCollection form, Session session, string folder)
    {
        var revisionFolder = Directory.CreateDirectory(Path.Combine(folder, "r" + session.Revision)).FullName;
        foreach (var file in form.Files.Where(f => f.Name.StartsWith("spread_")))
        {
            if (!int.TryParse(file.Name["spread_".Length..], out var order)) continue;
            await using (var target = File.Create(Path.Combine(revisionFolder, file.Name + ".jpg")))
                await file.CopyToAsync(target);
            session.Spreads[order] = new SpreadReview(order, "pending", [], "", []);
        }
    }
}
