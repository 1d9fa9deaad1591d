// Stand-in for the ART gallery (albumart.example): publish keeps the package, preview and showcase
// pictures in the data folder; the catalogue and categories list what was published; a key's
// collection lists what it claimed; claim gives a key a free design; events are kept; download
// serves the stored package. Nothing is ever paid for here: a paid design stays unpaid.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalbeLor.StandIn;

internal static partial class ArtGallery
{
    /// <summary>One published design as it is kept.</summary>
    private sealed record Design(string Slug, string Name, string Kind, string Collection, string Description,
        List<string> Categories, double Aspect, int PriceCents, int Version, int SpreadCount, int Pictures, DateTimeOffset PublishedAt);

    private sealed record Owned(string Slug, string Kind, int Version, string Source, DateTimeOffset AcquiredAt);

    private sealed record Claim(string? Slug, string? Key);

    public static void Map(WebApplication app, string data)
    {
        string files = Path.Combine(data, "files"), designsPath = Path.Combine(data, "designs.json"),
               ownedPath = Path.Combine(data, "owned.json"), eventsPath = Path.Combine(data, "events.json");
        List<Design> Designs() => StandInServer.Read<List<Design>>(designsPath) ?? [];
        Dictionary<string, List<Owned>> AllOwned() => StandInServer.Read<Dictionary<string, List<Owned>>>(ownedPath) ?? [];
        Design? Find(string? slug) => Designs().FirstOrDefault(d => string.Equals(d.Slug, slug, StringComparison.OrdinalIgnoreCase));

        app.MapGet("/api/art/catalog/", (HttpRequest request) =>
            Results.Json(new { status = "ok", designs = StandInServer.Locked(Designs).Select(d => Listing(d, StandInServer.Base(request))) }, StandInServer.Snake));

        app.MapGet("/api/art/categories/", () => Results.Json(new
        {
            categories = StandInServer.Locked(Designs)
                .SelectMany(d => d.Categories.Select(c => (Slug: c, d.Kind)))
                .GroupBy(c => c.Slug, StringComparer.OrdinalIgnoreCase)
                .Select((g, i) => new { slug = g.Key, name = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(g.Key.Replace('-', ' ')), order = i,
                                        kinds = g.Select(c => c.Kind).Distinct() }),
        }, StandInServer.Snake));

        app.MapGet("/api/art/collection/", (HttpRequest request) =>
            request.Headers["X-License-Key"].ToString() is { Length: > 0 } key
                ? Results.Json(new { designs = StandInServer.Locked(AllOwned).GetValueOrDefault(key) ?? [] }, StandInServer.Snake)
                : Results.Json(new { message = "A licence key is needed." }, statusCode: 401));

        app.MapPost("/api/art/claim/", (HttpRequest request, Claim claim) => StandInServer.Locked(() =>
        {
            if (string.IsNullOrEmpty(claim.Key)) return Results.Json(new { message = "A licence key is needed." }, statusCode: 401);
            if (Find(claim.Slug) is not { } design) return Results.NotFound();
            if (design.PriceCents > 0) return Results.Json(new { message = "This design is not paid for." }, statusCode: 402);
            var owned = AllOwned();
            var mine = owned.TryGetValue(claim.Key, out var list) ? list : owned[claim.Key] = [];
            if (!mine.Any(o => o.Slug == design.Slug))
            {
                mine.Add(new Owned(design.Slug, design.Kind, design.Version, "free", DateTimeOffset.UtcNow));
                StandInServer.Write(ownedPath, owned);
            }
            return Results.Json(new { download_url = $"{StandInServer.Base(request)}/api/art/download/{design.Slug}/" }, StandInServer.Snake);
        }));

        app.MapPost("/api/art/events/", (JsonElement batch) => StandInServer.Locked(() =>
        {
            var kept = StandInServer.Read<List<JsonElement>>(eventsPath) ?? [];
            kept.Add(batch);
            StandInServer.Write(eventsPath, kept);
            return Results.Json(new { status = "ok" });
        }));

        app.MapGet("/api/art/download/{slug}/", (string slug) =>
            StandInServer.Locked(() => Find(slug)) is not { } design ? Results.NotFound()
            : design.PriceCents > 0 ? Results.Json(new { message = "This design is not paid for." }, statusCode: 402)
            : Results.File(Path.Combine(files, design.Slug + ".layonart"), "application/zip"));

        // Pictures only: the packages go out through download, which knows what is paid for.
        app.MapGet("/api/art/files/{name}", (string name) =>
            Path.GetExtension(name) is ".jpg" or ".png" && File.Exists(Path.Combine(files, Path.GetFileName(name)))
                ? Results.File(Path.Combine(files, Path.GetFileName(name)), name.EndsWith(".png") ? "image/png" : "image/jpeg")
                : Results.NotFound());

        app.MapPost("/api/art/publish/", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["key"])) return Results.Json(new { status = "error", message = "A licence key is needed." }, statusCode: 401);
            if (form.Files["package"] is not { } package || form.Files["preview"] is not { } preview)
                return Results.Json(new { status = "error", message = "The package and its preview are needed." }, statusCode: 400);

            var uploads = new Dictionary<string, byte[]>();
            foreach (var file in form.Files)
            {
                using var copy = new MemoryStream();
                await file.CopyToAsync(copy);
                uploads[file.Name] = copy.ToArray();
            }
            var design = StandInServer.Locked(() =>
            {
                var all = Designs();
                var existing = all.FirstOrDefault(d => string.Equals(d.Slug, form["slug"], StringComparison.OrdinalIgnoreCase));
                var slug = existing?.Slug ?? NewSlug(form["name"].ToString(), all);
                var showcase = uploads.Keys.Where(k => k.StartsWith("showcase_")).Order().ToList();
                var made = new Design(slug, form["name"].ToString(), form["kind"].ToString() is "album" ? "album" : "page",
                    form["collection"].ToString(), form["description"].ToString(),
                    form["categories"].Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).ToList(),
                    double.Parse(form["aspect"].ToString(), CultureInfo.InvariantCulture),
                    int.Parse(form["price_cents"].ToString(), CultureInfo.InvariantCulture), (existing?.Version ?? 0) + 1,
                    int.Parse(form["spread_count"].ToString(), CultureInfo.InvariantCulture), showcase.Count, DateTimeOffset.UtcNow);
                Directory.CreateDirectory(files);
                File.WriteAllBytes(Path.Combine(files, slug + ".layonart"), uploads["package"]);
                File.WriteAllBytes(Path.Combine(files, slug + "-preview.jpg"), uploads["preview"]);
                for (int i = 0; i < showcase.Count; i++)
                    File.WriteAllBytes(Path.Combine(files, $"{slug}-showcase-{i + 1}.jpg"), uploads[showcase[i]]);
                all.RemoveAll(d => d.Slug == slug);
                all.Add(made);
                StandInServer.Write(designsPath, all);
                return made;
            });
            return Results.Json(new { status = "ok", design = Listing(design, StandInServer.Base(request)) }, StandInServer.Snake);
        });
    }

    /// <summary>A design as the catalogue lists it, its pictures and download addressed on this server.</summary>
    private static object Listing(Design d, string origin) => new
    {
        id = d.Slug, slug = d.Slug, name = d.Name, kind = d.Kind, collection = d.Collection, description = d.Description,
        categories = d.Categories, aspect = d.Aspect, shape_label = d.Aspect.ToString("0.##", CultureInfo.InvariantCulture) + " : 1",
        price_cents = d.PriceCents, currency = "EUR", for_sale = d.PriceCents > 0, version = d.Version, spread_count = d.SpreadCount,
        photo_frames = 0, popularity = 0, is_new = d.PublishedAt > DateTimeOffset.UtcNow.AddDays(-30), published_at = d.PublishedAt,
        preview_url = $"{origin}/api/art/files/{d.Slug}-preview.jpg",
        download_url = $"{origin}/api/art/download/{d.Slug}/",
        pictures = Enumerable.Range(1, d.Pictures).Select(i => new { url = $"{origin}/api/art/files/{d.Slug}-showcase-{i}.jpg", caption = "" }),
    };

    private static string NewSlug(string name, List<Design> all)
    {
        var stem = NotSlug().Replace(name.ToLowerInvariant(), "-").Trim('-') is { Length: > 0 } s ? s : "design";
        var slug = stem;
        for (int n = 2; all.Any(d => d.Slug == slug); n++) slug = $"{stem}-{n}";
        return slug;
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NotSlug();
}
