namespace TalbeLor.Services.Licensing;

/// <summary>What the licence server said about a key.</summary>
public enum ValidationOutcome
{
    /// <summary>The key is good for this device (still to be confirmed by the signed licence).</summary>
    Valid,

    /// <summary>The server refused the key or this device.</summary>
    Invalid,

    /// <summary>No answer: offline, a timeout or a busy server.</summary>
    NetworkError,
}
