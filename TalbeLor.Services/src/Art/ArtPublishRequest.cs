namespace TalbeLor.Services.Art;

/// <summary>A design to publish: its listing, its package and preview files, and its showcase pictures.</summary>
/// <param name="Kind">"page" or "album".</param>
public sealed record ArtPublishRequest(
    string Name,
    string Collection,
    string Description,
    double Aspect,
    int PriceCents,
    string? ExistingSlug,
    string PackagePath,
    string PreviewPath,
    string Kind,
    int SpreadCount,
    IReadOnlyList<string>? Showcase,
    IReadOnlyList<string>? Categories);
