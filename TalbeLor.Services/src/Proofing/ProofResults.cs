using System.Collections.Generic;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Proofing;

/// <summary>Result of creating a proof.</summary>
public sealed record ProofCreateResult(
    bool Success,
    string Error,
    CreateSessionResponse? Data,
    bool Unauthorized = false);

/// <summary>Result of fetching a proof's status.</summary>
public sealed record ProofStatusResult(
    bool Success,
    string Error,
    ProofStatusInfo? Data,
    bool Unauthorized = false);

/// <summary>Current proof data as reported by the proof service.</summary>
public sealed class ProofStatusInfo
{
    /// <summary>Layout revision number.</summary>
    public int Revision { get; init; }

    /// <summary>Proof overall status.</summary>
    public string Status { get; init; } = "";

    /// <summary>Spreads reported for this proof.</summary>
    public IReadOnlyList<ProofSpreadInfo> Spreads { get; init; }
        = System.Array.Empty<ProofSpreadInfo>();
}

/// <summary>One spread with client changes and requests.</summary>
public sealed class ProofSpreadInfo
{
    /// <summary>Number of the spread.</summary>
    public int Order { get; init; }

    /// <summary>Approval status.</summary>
    public string Status { get; init; } = "";

    /// <summary>Comments written down by the client.</summary>
    public IReadOnlyList<string> Comments { get; init; } = System.Array.Empty<string>();

    /// <summary>Request description (or "").</summary>
    public string Note { get; init; } = "";

    /// <summary>Structured photo change requests (swap/replace/etc).</summary>
    public IReadOnlyList<ProofPhotoRequest> Requests { get; init; }
        = System.Array.Empty<ProofPhotoRequest>();
}

/// <summary>One structured photo change request (wire format).</summary>
/// <param name="Action">swap, replace, bigger, smaller or remove.</param>
/// <param name="Photo">Photo number on this spread.</param>
/// <param name="With">Other photo number (swap only).</param>
public sealed record ProofPhotoRequest(string Action, int Photo, int? With)
{
    /// <summary>All photo numbers this request touches (swap has two).</summary>
    public IReadOnlyList<int> Photos =>
        With is { } other ? [Photo, other] : [Photo];

    /// <summary>Human readable sentence for the client.</summary>
    public string Description => Action switch
    {
        "swap" => string.Format(EngineStrings.SwapPhotoWithPhoto, Photo, With),
        "replace" => string.Format(EngineStrings.PhotoReplaceWithAnotherPhoto, Photo),
        "bigger" => string.Format(EngineStrings.PhotoMakeItBigger, Photo),
        "smaller" => string.Format(EngineStrings.PhotoMakeItSmaller, Photo),
        "remove" => string.Format(EngineStrings.PhotoRemoveIt, Photo),
        _ => string.Format(EngineStrings.Photo, Photo),
    };
}

/// <summary>A spread order together with its photo numbers.</summary>
public sealed record ProofNavigation(
    int Order,
    IReadOnlyList<int> PhotoNumbers);

/// <summary>Result of downloading a revision.</summary>
public sealed record ProofRevisionResult(
    bool Success,
    string Error,
    int Revision,
    int Spreads,
    bool Unauthorized = false);

/// <summary>Result of sending the review.</summary>
public sealed record ProofActionResult(
    bool Success,
    string Error,
    bool Unauthorized = false);

/// <summary>One saved local proof session.</summary>
public sealed class ProofEntry
{
    /// <summary>
    /// Init-only, so the album path an entry refers to cannot change after the entry is created.
    /// </summary>
    public string AlbumPath { get; init; } = "";
    /// <summary>
    /// Title is mutable so it can be renamed without creating a new entry.
    /// </summary>
    public string Title { get; set; } = "";
    /// <summary>
    /// Client name and email may stay null when the proof is saved without client details.
    /// </summary>
    public string? ClientName { get; set; }
    public string? ClientEmail { get; set; }

    /// <summary>Access token, or null if the proof is not created yet.</summary>
    public string? Token { get; set; }

    /// <summary>
    /// A session exists only once a non-blank token is stored; an empty or whitespace token counts
    /// as no session.
    /// </summary>
    public bool HasSession => !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// Link sent to the client; may stay null while no proof has been created.
    /// </summary>
    public string? ProofUrl { get; set; }
    /// <summary>
    /// Layout revision last known for this session; compare with ProofStatusInfo.Revision to spot a
    /// newer layout.
    /// </summary>
    public int Revision { get; set; }
    /// <summary>
    /// Defaults to the first ProofStage member (value 0) until set.
    /// </summary>
    public ProofStage Stage { get; set; }
}
