using System.Collections.Generic;
using TalbeLor.Core.Models;

namespace TalbeLor.Desktop.Views;

/// <summary>The publish/update form's result: the design's details, its fonts and its showcase pictures.</summary>
public sealed record ArtPublishForm(string Name, string Collection, string Description, int PriceCents,
    string? ExistingSlug, List<FontLink> Fonts, List<string> Showcase, List<string>? Categories = null);
