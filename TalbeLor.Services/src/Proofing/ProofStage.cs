namespace TalbeLor.Services.Proofing;

/// <summary>Where an album's online proofing stands, as the photographer sees it.</summary>
public enum ProofStage
{
    /// <summary>No proof has gone to the client.</summary>
    NotSent,

    /// <summary>Sent; the client has not started looking.</summary>
    AwaitingReview,

    /// <summary>The client is looking through it.</summary>
    InReview,

    /// <summary>The client asked for changes on at least one spread.</summary>
    ChangesRequested,

    /// <summary>The client approved it; ready to print.</summary>
    Approved,

    /// <summary>Sent to print: the review is closed.</summary>
    Printed,
}
