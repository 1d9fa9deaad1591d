using System.Globalization;
using System.Text.Json.Serialization;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Art;

/// <summary>One design of the ART catalogue: a page design or a whole-album mock-up, free or for sale.</summary>
public sealed class ArtDesignInfo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>"page" or "album".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "page";
    [JsonPropertyName("collection")] public string Collection { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("categories")] public List<string> Categories { get; set; } = [];
    /// <summary>The spread aspect it was drawn for: width of both pages over the height of one.</summary>
    [JsonPropertyName("aspect")] public double Aspect { get; set; } = 2.0;
    [JsonPropertyName("shape_label")] public string ShapeLabel { get; set; } = "";
    [JsonPropertyName("price_cents")] public int PriceCents { get; set; }
    [JsonPropertyName("currency")] public string Currency { get; set; } = "EUR";
    /// <summary>A paid design that can be bought now; one that can't yet is "coming soon".</summary>
    [JsonPropertyName("for_sale")] public bool ForSale { get; set; }
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("spread_count")] public int SpreadCount { get; set; } = 1;
    [JsonPropertyName("photo_frames")] public int PhotoFrames { get; set; }
    [JsonPropertyName("popularity")] public int Popularity { get; set; }
    [JsonPropertyName("is_new")] public bool IsNew { get; set; }
    [JsonPropertyName("published_at")] public DateTimeOffset PublishedAt { get; set; }
    [JsonPropertyName("preview_url")] public string? PreviewUrl { get; set; }
    [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    [JsonPropertyName("pictures")] public List<ArtShowcasePicture> Pictures { get; set; } = [];

    [JsonIgnore] public bool IsAlbum => string.Equals(Kind, "album", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore] public bool IsFree => PriceCents <= 0;

    /// <summary>"Free", or the price in whole units, e.g. "4.99 EUR".</summary>
    [JsonIgnore]
    public string PriceLabel => IsFree ? EngineStrings.Free
        : (PriceCents / 100.0).ToString("0.00", CultureInfo.CurrentCulture) + " " + Currency;
}
