namespace TalbeLor.Services.Updates;

/// <summary>The answer to an offered update; closing the window gives <see cref="Later"/>.</summary>
public enum UpdateChoice
{
    Later,
    Download,
    Skip,
}
