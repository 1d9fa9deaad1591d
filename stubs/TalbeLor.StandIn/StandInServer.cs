// Stand-in for the outside servers the program calls: one ASP.NET Core host on 127.0.0.1 that
// answers only the paths and fields the program's clients use. Nothing here is the real service.
using System.Text.Json;

namespace TalbeLor.StandIn;

/// <summary>Builds the stand-in: every service's paths, with what they keep in one data folder.</summary>
public static class StandInServer
{
    /// <summary>Field names as the licence, art and update clients read them.</summary>
    internal static readonly JsonSerializerOptions Snake = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Field names as the proofing and support clients read them.</summary>
    internal static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);

    /// <summary>One request at a time reads and writes the data folder.</summary>
    private static readonly object Gate = new();

    /// <param name="dataDir">Where sessions, designs, tickets, offer.json and releases.json live; else --data, else a folder under the temp path.</param>
    public static WebApplication Build(string[] args, string? dataDir = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5199");
        var data = Directory.CreateDirectory(dataDir ?? builder.Configuration["data"]
            ?? Path.Combine(Path.GetTempPath(), "talbelor-standin")).FullName;

        var app = builder.Build();
        app.Logger.LogInformation("Stand-in data folder: {Data}", data);
        Licensing.Map(app);
        ArtGallery.Map(app, Path.Combine(data, "art"));
        Shop.Map(app, data);
        Proofing.Map(app, Path.Combine(data, "proofing"));
        Updates.Map(app, data);
        Support.Map(app, Path.Combine(data, "support"));
        return app;
    }

    /// <summary>This server's own address as the caller reached it, for the links it hands out.</summary>
    internal static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    internal static T Locked<T>(Func<T> work)
    {
        lock (Gate) return work();
    }

    internal static T? Read<T>(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Camel) : default;

    internal static void Write(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Camel));
    }
}
