using System.Text.Json.Serialization;

namespace TalbeLor.Services.Art;

/// <summary>A design in the customer's collection: claimed free or paid for.</summary>
public sealed class ArtOwnedDesign
{
    [JsonPropertyName("slug")] public string Slug { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "page";
    [JsonPropertyName("version")] public int Version { get; init; }
    /// <summary>How it was got: "free" or "paid".</summary>
    [JsonPropertyName("source")] public string Source { get; init; } = "";
    [JsonPropertyName("acquired_at")] public DateTimeOffset AcquiredAt { get; init; }
}
