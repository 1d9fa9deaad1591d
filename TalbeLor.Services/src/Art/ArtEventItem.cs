namespace TalbeLor.Services.Art;

/// <summary>One browsing tally for the shop: what happened ("apply", "search"…) and to what.</summary>
public sealed record ArtEventItem(
    string Event,
    string? Slug = null,
    string? Category = null,
    string? Query = null,
    int? Results = null);
