using System.IO;
using System.Linq;
using System.Text.Json;
using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Proofing;

/// <summary>What the Offers page shows of one album's online proofing.</summary>
public static class ProofingOverview
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Read just the proofing block of an album file without opening it
    /// as a project - the Offers page lists MANY albums, and opening
    /// each one would run migration and save the file. We peek with a
    /// tiny model instead.
    /// </summary>
    public static ProofEntry Read(string albumPath)
    {
        try
        {
            // Deserializing into the small Peek model binds only the project name and proofing
            // block, so every other field in the album file is never materialised.
            Peek? peek = JsonSerializer.Deserialize<Peek>(File.ReadAllText(albumPath), Json);
            return Build(albumPath, peek?.ProjectName, peek?.Proofing);
        }
        catch
        {
            // An unreadable or malformed album still gets a card, titled from its file name and
            // left at the default stage, so one bad file cannot empty the list.
            return Build(albumPath, null, null);
        }
    }

    /// <summary>
    /// For the album that is OPEN: prefer its live in-memory state over
    /// the file, so the Offers page agrees with the proofing panel that
    /// wrote it rather than lagging one autosave behind.
    /// </summary>
    public static ProofEntry FromProject(string albumPath, AlbumProject project) =>
        Build(albumPath, project.ProjectName, project.Proofing);

    private static ProofEntry Build(string albumPath, string? projectName, ProofingSession? p)
    {
        // A blank or whitespace project name falls back to the file name, so "Wedding.album" shows
        // as "Wedding".
        ProofEntry e = new()
        {
            AlbumPath = albumPath,
            Title = string.IsNullOrWhiteSpace(projectName)
                ? Path.GetFileNameWithoutExtension(albumPath)
                : projectName!,
        };
        if (p is not null)
        {
            e.ClientName = p.ClientName;
            e.ClientEmail = p.ClientEmail;
            e.Token = p.Token;
            e.ProofUrl = p.ProofUrl;
            e.Revision = p.Revision;
            // No spread list is passed here, so a file can never show ChangesRequested; "sent"
            // becomes AwaitingReview until the pages report a change request.
            e.Stage = StageFrom(p.Status, null);
        }
        return e;
    }

    /// <summary>
    /// Map the stored status onto what the PHOTOGRAPHER cares about.
    /// "sent" alone just means the mail left; whether anyone LOOKED at
    /// it is a separate fact the pages report.
    /// </summary>
    public static ProofStage StageFrom(string? status, IReadOnlyList<ProofSpreadInfo>? spreads)
    {
        // One spread marked change_requested, in any letter case, is enough to turn a sent or
        // in-review album into ChangesRequested.
        bool asked = spreads?.Any(s => string.Equals(s.Status, "change_requested",
            StringComparison.OrdinalIgnoreCase)) == true;
        // A null status counts as empty and maps to NotSent, while an unknown non-empty status is
        // treated as AwaitingReview rather than hidden.
        return (status ?? "").ToLowerInvariant() switch
        {
            "printed" => ProofStage.Printed,
            "approved" => ProofStage.Approved,
            "in_review" => asked ? ProofStage.ChangesRequested : ProofStage.InReview,
            "sent" => asked ? ProofStage.ChangesRequested : ProofStage.AwaitingReview,
            "draft" or "" => ProofStage.NotSent,
            _ => ProofStage.AwaitingReview,
        };
    }

    /// <summary>Style of card per stage.</summary>
    public static (string Text, string BackgroundHex, string ForegroundHex, int Rank) Style(ProofStage stage) =>
        stage switch
        {
            ProofStage.ChangesRequested => (EngineStrings.ChangesRequested, "#4A221D", "#FF7C66", 0),
            ProofStage.Approved => (EngineStrings.ApprovedReadyToPrint, "#243F1D", "#86E06E", 1),
            ProofStage.InReview => (EngineStrings.InReview, "#463712", "#F5C842", 2),
            ProofStage.AwaitingReview => (EngineStrings.AwaitingReview, "#463712", "#F5C842", 3),
            ProofStage.Printed => (EngineStrings.SentToPrint, "#242A33", "#9CA8B6", 5),
            _ => (EngineStrings.NotSent, "#2A3038", "#9CA8B6", 4),
        };

    /// <summary>
    /// Only the properties declared here are read from the album file; the web defaults make the
    /// name match case-insensitive.
    /// </summary>
    private sealed class Peek
    {
        public string? ProjectName { get; set; }
        public ProofingSession? Proofing { get; set; }
    }
}
