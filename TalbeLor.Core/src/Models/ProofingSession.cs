namespace TalbeLor.Core.Models;

/// <summary>
/// A client proofing session of an album — one photographer, one client,
/// one proofing album. Spread identity persists as a content fingerprint per spread
/// and as stable spread/photo-box ids per spread.
/// </summary>
public sealed class ProofingSession
{
    /// <summary>Hub session id (the sessions-management endpoints are keyed by it).</summary>
    public int SessionId { get; set; }
    /// <summary>
    /// Number of spreads in the sent version.
    /// </summary>
    public int Spreads { get; set; }
    /// <summary>Opaque share token — inside the URL path, never the whole URL.</summary>
    public string Token { get; set; } = "";
    /// <summary>
    /// Full link sent to the client.
    /// </summary>
    public string ProofUrl { get; set; } = "";
    // The client-identity lines + footer.
    public string AlbumTitle { get; set; } = "";
    /// <summary>
    /// Client name on the identity lines.
    /// </summary>
    public string ClientName { get; set; } = "";
    /// <summary>
    /// Client email on the identity lines.
    /// </summary>
    public string ClientEmail { get; set; } = "";
    /// <summary>
    /// Photographer name on the footer.
    /// </summary>
    public string PhotographerName { get; set; } = "";
    /// <summary>
    /// Photographer email on the footer.
    /// </summary>
    public string PhotographerEmail { get; set; } = "";
    /// <summary>Revision counter, starts at 1; each submitted change set bumps it.</summary>
    public int Revision { get; set; } = 1;
    /// <summary>Lifecycle status (sessions API), starting at "sent".</summary>
    public string Status { get; set; } = "sent";
    /// <summary>
    /// Both timestamps are UTC and set when the session is created.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// UTC time of the last sync.
    /// </summary>
    public DateTime LastSyncedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Spread index → content fingerprint.</summary>
    public Dictionary<int, string> SpreadFingerprints { get; set; } = new();
    /// <summary>Spread index → stable SPREAD id + per-spread stable photo-BOX ids,
    /// recorded per SENT VERSION. The client's accept/reject/replace decisions arrive
    /// against these STABLE ids, which survive rearrangements the index-keyed
    /// fingerprints do not.
    /// </summary>
    public Dictionary<int, ProofSpreadRef> SpreadRefs { get; set; } = new();
}

/// <summary>What one spread was on the client's last-received version: its stable id
/// and its stable photo-box ids.</summary>
public sealed class ProofSpreadRef
{
    /// <summary>
    /// Stable id that survives reordering.
    /// </summary>
    public string SpreadId { get; set; } = "";
    /// <summary>
    /// Stable ids of the photo boxes on that spread.
    /// </summary>
    public List<string> PhotoBoxIds { get; set; } = new();
}
