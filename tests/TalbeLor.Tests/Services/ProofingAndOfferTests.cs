/*
 * Checks the proofing and offer services. ProofingStore persists settings to disk.
 * ProofingOverview reads an album's proofing stage from its file. ProofFingerprint keys a value to
 * each spread, and OfferService turns server JSON into an offer or null.
 */
using TalbeLor.Core.Models;
using TalbeLor.Services.Offers;
using TalbeLor.Services.Proofing;
using Xunit;

namespace TalbeLor.Tests.Services;

public class ProofingAndOfferTests
{
    [Fact]
    public void Proofing_store_keeps_key_photographer_and_hidden_albums()
    {
        using var dir = new TempFolder();
        var store = new ProofingStore(dir.Path);
        // The key is saved with its padding passed in; the test only checks that pk-123 ends up in
        // proofing.json.
        store.SaveApiKey("  pk-123 ");
        store.RememberPhotographer("me@studio.example", "Ana");
        store.SetArchived(dir.File("Wedding.acalbum"), true);

        var again = new ProofingStore(dir.Path);
        Assert.Equal(("me@studio.example", "Ana"), again.Photographer());
        // Archived album paths match without regard to case.
        Assert.True(again.IsArchived(dir.File("WEDDING.acalbum")));
        Assert.Contains("pk-123", File.ReadAllText(dir.File("proofing.json")));
    }

    [Fact]
    public void Proofing_overview_reads_the_stage_from_the_album_file()
    {
        using var dir = new TempFolder();
        // The album file is JSON with a proofing object, and status in_review with revision 2 maps
        // to InReview.
        File.WriteAllText(dir.File("a.acalbum"), """{"projectName":"Wedding","proofing":{"token":"t1","status":"in_review","revision":2}}""");
        File.WriteAllText(dir.File("Broken.acalbum"), "{");

        var entry = ProofingOverview.Read(dir.File("a.acalbum"));
        Assert.Equal(("Wedding", true, 2, ProofStage.InReview), (entry.Title, entry.HasSession, entry.Revision, entry.Stage));
        // An unreadable file still gives an entry titled from its file name, with no session and
        // stage NotSent.
        var broken = ProofingOverview.Read(dir.File("Broken.acalbum"));
        Assert.Equal(("Broken", false, ProofStage.NotSent), (broken.Title, broken.HasSession, broken.Stage));

        ProofSpreadInfo[] asked = [new() { Order = 1, Status = "CHANGE_REQUESTED" }];
        // A spread marked CHANGE_REQUESTED overrides an album status of sent, a sent album with no
        // spread list awaits review, and Printed wins over spread requests.
        Assert.Equal(ProofStage.ChangesRequested, ProofingOverview.StageFrom("sent", asked));
        Assert.Equal(ProofStage.AwaitingReview, ProofingOverview.StageFrom("sent", null));
        Assert.Equal(ProofStage.Printed, ProofingOverview.StageFrom("Printed", asked));
    }

    [Fact]
    public void Proof_fingerprint_changes_only_for_the_edited_spread()
    {
        // The spreads are listed out of order. Keys are Index plus one, so key 1 belongs to spread
        // a and key 2 to spread b, which holds the photo.
        var project = new AlbumProject
        {
            Photos = [new PhotoAsset { Id = "p1", Path = "/photos/1.jpg" }],
            Spreads = [new Spread { Id = "b", Index = 1, Items = [new PhotoBox { PhotoId = "p1" }] }, new Spread { Id = "a", Index = 0 }],
        };
        var before = ProofFingerprint.ForProject(project);
        // Adding text to spread a changes only key 1.
        project.Spreads[1].Texts.Add(new TextItem { Text = "Ana & Ion" });
        var after = ProofFingerprint.ForProject(project);

        Assert.Equal([1, 2], after.Keys.Order());
        Assert.NotEqual(before[1], after[1]);
        Assert.Equal(before[2], after[2]);
        // The fingerprint covers the photo's path, so pointing it at another file changes key 2.
        project.Photos[0].Path = "/photos/other.jpg";
        Assert.NotEqual(after[2], ProofFingerprint.ForProject(project)[2]);
    }

    [Fact]
    public void Offer_answers_are_parsed_and_links_kept_to_the_shop()
    {
        // The headline is trimmed and copied into Name and HeadlineRo. The given url is replaced
        // by the shop's buy link, and an ends_at with no zone is read as UTC.
        var offer = OfferService.Parse("""
            {"active":true,"headline":" Spring sale ","offer_price":"49 €","full_price":"79 €",
             "ends_at":"2030-01-01T10:00","url":"https://elsewhere.example/pay","starts_at":"2031-01-01T00:00:00Z"}
            """)!;
        Assert.Equal(("Spring sale", "Spring sale", "Spring sale", "https://shop.example/buy/"),
            (offer.Current!.Name, offer.Current.Headline, offer.Current.HeadlineRo, offer.Current.Url));
        Assert.Equal(DateTimeOffset.Parse("2030-01-01T10:00:00Z"), offer.Current.EndsAt);
        // This url passes through unchanged, so only some urls are replaced.
        Assert.Equal("https://vendor.example/sale",
            OfferService.Parse("""{"active":true,"headline":"x","ends_at":"2030-01-01","url":"https://vendor.example/sale"}""")!.Current!.Url);

        // An inactive offer with starts_at has no current offer but keeps the next start. With
        // neither, or with text that is not JSON, Parse returns null.
        var next = OfferService.Parse("""{"active":false,"starts_at":"2031-01-01T00:00:00Z"}""")!;
        Assert.Null(next.Current);
        Assert.Equal(DateTimeOffset.Parse("2031-01-01T00:00:00Z"), next.StartsAt);
        Assert.Null(OfferService.Parse("""{"active":false}"""));
        Assert.Null(OfferService.Parse("<html>"));
    }
}
