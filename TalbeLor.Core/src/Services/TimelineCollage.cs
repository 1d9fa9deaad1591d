namespace TalbeLor.Core.Services;

/// <summary>
/// One collage from the timeline: the index of the collage it came from,
/// or null, and the photo paths in slot order.
/// </summary>
public sealed record TimelineCollage(int? Source, List<string> Photos);
