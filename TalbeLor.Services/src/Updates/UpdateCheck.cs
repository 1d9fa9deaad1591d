namespace TalbeLor.Services.Updates;

/// <summary>How an update check ended.</summary>
public enum UpdateCheck
{
    /// <summary>This is the newest version.</summary>
    UpToDate,

    /// <summary>A newer version is out.</summary>
    Available,

    /// <summary>The update server could not be asked.</summary>
    Failed,
}
