namespace TalbeLor.Services.Proofing;

/// <summary>The proofing server's answer to a new proof: the session, its share token and link, and how many spreads it holds.</summary>
public sealed class CreateSessionResponse
{
    public int SessionId { get; init; }

    /// <summary>Opaque share token; the status, revision and print calls are keyed by it.</summary>
    public string Token { get; init; } = "";

    /// <summary>The link the client opens.</summary>
    public string? ProofUrl { get; init; }

    public int Spreads { get; init; }
}
