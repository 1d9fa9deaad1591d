using TalbeLor.Rendering;
using TalbeLor.Services;
using TalbeLor.Services.Offers;
using TalbeLor.Services.Proofing;
using TalbeLor.Services.Support;
using TalbeLor.Services.Updates;
using Xunit;

namespace TalbeLor.Tests.StandIn;

public class ClientServerTests
{
    /// <summary>
    /// Builds a tiny spread whose bytes open with a JPEG start marker and close with its end
    /// marker, with the order byte between so each spread's bytes differ, plus one numbered photo
    /// labelled with the order.
    /// </summary>
    private static ProofingApiClient.SpreadImage Spread(int order) =>
        new(order, [255, 216, 255, (byte)order, 255, 217], [new ProofPhotoNumbering.NumberedPhoto(1, "box-" + order, 0.1, 0.1, 0.4, 0.8)]);

    [Fact]
    public async Task Proof_is_created_followed_revised_and_marked_printed()
    {
        var api = new ProofingApiClient();
        var created = await api.CreateSessionAsync("pk-1", "Wedding", "me@studio.example", "Ana", "client@example.com", "Ion",
            [Spread(1), Spread(2)]);
        Assert.True(created.Success);
        var session = created.Data!;
        Assert.Equal(2, session.Spreads);
        Assert.EndsWith("/proof/" + session.Token + "/", session.ProofUrl);

        var status = await api.GetStatusAsync("pk-1", session.Token);
        // A fresh session is at revision 1 with both spreads, and the stage is derived from the
        // raw status and the spread list together.
        Assert.Equal((1, ProofStage.AwaitingReview, 2), (status.Data!.Revision, ProofingOverview.StageFrom(status.Data.Status, status.Data.Spreads), status.Data.Spreads.Count));

        // Only spread 2 is sent, yet the session still counts 2 spreads: a partial revision keeps
        // the spreads it was not given and bumps the revision to 2.
        var revision = await api.UploadRevisionAsync("pk-1", session.Token, [Spread(2)], partial: true);
        Assert.Equal((true, 2, 2), (revision.Success, revision.Revision, revision.Spreads));

        Assert.True((await api.MarkPrintedAsync("pk-1", session.Token)).Success);
        Assert.Equal("printed", (await api.GetStatusAsync("pk-1", session.Token)).Data!.Status);

        // An empty key is reported through the Unauthorized flag, which lets callers tell it apart
        // from other failures.
        var refused = await api.GetStatusAsync("", session.Token);
        Assert.True(refused.Unauthorized && !refused.Success);
        // A well-formed key with an unknown token fails without being treated as unauthorized.
        Assert.False((await api.GetStatusAsync("pk-1", "no-such-proof")).Success);
    }

    [Fact]
    public async Task Update_check_reports_newer_none_and_forced()
    {
        var releases = Path.Combine(StandInHost.DataDir, "releases.json");
        var running = Version.Parse(ServiceHost.AppVersion);
        var updates = new UpdateService();
        // With no releases.json in the data folder, the check reports up to date.
        Assert.Equal(UpdateCheck.UpToDate, (await updates.CheckAsync()).State);

        // Three releases: the running version (not newer), the next major marked forced, and a
        // later major for the other platform, which must be skipped so the next major is the one
        // found.
        File.WriteAllText(releases, $$"""
            [{"version":"{{running}}"},
             {"version":"{{running.Major + 1}}.0.0","download_url":"https://downloads.example/next","release_notes":"Faster","forced":true},
             {"version":"{{running.Major + 2}}.0.0","platform":"{{(UpdateService.Platform == "linux" ? "windows" : "linux")}}"}]
            """);
        var (state, found) = await updates.CheckAsync();
        Assert.Equal(UpdateCheck.Available, state);
        Assert.Equal(($"{running.Major + 1}.0.0", "https://downloads.example/next", true), (found!.Version, found.DownloadUrl, found.Forced));

        // Only the running version is listed, so the check answers up to date with no release.
        File.WriteAllText(releases, $$"""[{"version":"{{running}}"}]""");
        Assert.Equal((UpdateCheck.UpToDate, null), await updates.CheckAsync());
        File.Delete(releases);
    }

    [Fact]
    public async Task Support_ticket_is_sent()
    {
        var ticket = new SupportTicket { Name = "Ana", Email = "ana@studio.example", Subject = "Export", Message = "It stops at 80%.",
                                         AppVersion = ServiceHost.AppVersion, OsInfo = ServiceHost.OsInfo };
        Assert.Equal((true, null), await new SupportApiClient().SubmitAsync(ticket));
        // The server stores each ticket as a file under the support folder, so the test looks for
        // the message text in any of them.
        Assert.Contains(Directory.GetFiles(Path.Combine(StandInHost.DataDir, "support")), f => File.ReadAllText(f).Contains("It stops at 80%."));
    }

    [Fact]
    public async Task Offer_is_shown_when_the_shop_has_one()
    {
        var offer = Path.Combine(StandInHost.DataDir, "offer.json");
        // No offer.json means no answer at all, not an inactive offer.
        Assert.Null(await new OfferService().CheckAsync());

        // The end date lies far ahead so the offer still counts as running when the test runs.
        File.WriteAllText(offer, """{"active":true,"headline":"Spring sale","ends_at":"2099-01-01T00:00:00Z","url":"https://vendor.example/spring"}""");
        var answer = await new OfferService().CheckAsync();
        Assert.Equal(("Spring sale", "https://vendor.example/spring"), (answer!.Current!.Headline, answer.Current.Url));
        File.Delete(offer);
    }
}
