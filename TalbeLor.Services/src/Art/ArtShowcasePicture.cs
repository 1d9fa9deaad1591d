using System.Text.Json.Serialization;

namespace TalbeLor.Services.Art;

/// <summary>One picture of a design's presentation.</summary>
public sealed record ArtShowcasePicture(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("caption")] string Caption = "");
