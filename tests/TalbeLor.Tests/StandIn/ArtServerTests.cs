/*
 * Runs ArtApiClient against the art server, sharing the LicenseState.Current setting with the
 * LicenceState collection, whose tests xUnit runs one at a time. PublishAsync packages the shared
 * page design, adds a preview and publishes both, so the tests can list, download, install, claim
 * and log usage against real answers. Names and queries get random suffixes so each assert can
 * pick its own records out from others on the server.
 */
using System.Text.Json;
using TalbeLor.Core.Models;
using TalbeLor.Services.Art;
using TalbeLor.Services.Licensing;
using TalbeLor.Tests.Services;
using Xunit;

namespace TalbeLor.Tests.StandIn;

[Collection("LicenceState")]
public class ArtServerTests
{
    private readonly ArtApiClient _api = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a new random key.
    /// </summary>
    public ArtServerTests() => LicenseState.Current = new StoredLicense { Key = "ART-KEY-" + Guid.NewGuid().ToString("N") };

    private async Task<ArtDesignInfo> PublishAsync(TempFolder dir, string name, int priceCents, params string[] categories)
    {
        // Each call rewrites the package and the preview in the same folder before publishing.
        ArtPackageFile.Write(dir.File(name + ".layonart"), ArtLibraryTests.Design(dir));
        File.WriteAllBytes(dir.File("preview.jpg"), [255, 216, 255, 217]);
        return await _api.PublishAsync(new ArtPublishRequest(name, "Summer", "Warm light", 2.0, priceCents, null,
            dir.File(name + ".layonart"), dir.File("preview.jpg"), "page", 1, [dir.File("preview.jpg")], categories));
    }

    [Fact]
    public async Task Published_design_is_listed_downloaded_and_installed()
    {
        using var dir = new TempFolder();
        // A price of 0 makes the design free. The first version is 1, and a page package is not an
        // album.
        var published = await PublishAsync(dir, "Beach " + Guid.NewGuid().ToString("N")[..6], 0, "seaside");
        Assert.Equal((1, false), (published.Version, published.IsAlbum));

        var listed = Assert.Single(await _api.GetCatalogAsync(), d => d.Slug == published.Slug);
        Assert.Equal(("Summer", true), (listed.Collection, listed.IsFree));
        Assert.Equal(["seaside"], listed.Categories);
        Assert.Single(listed.Pictures);
        // GetCategoriesAsync may return null; the empty fallback turns that into a failed Contains
        // rather than an exception.
        Assert.Contains(await _api.GetCategoriesAsync("en") ?? [], c => c.Slug == "seaside" && c.In(false) && !c.In(true));

        var store = new ArtStore(dir.File("art"));
        var target = Path.Combine(store.DownloadsFolder, listed.Slug + ".layonart");
        await _api.DownloadPackageAsync(listed, target);
        // The downloaded package installs like a local one, as an Art design with its one frame.
        var installed = store.Install(target, listed.Slug, listed.Version);
        Assert.Equal((LayoutKind.Art, 1), (installed.Kind, installed.Slots.Count));
        Assert.Equal(1, store.InstalledVersion(listed.Slug));
    }

    [Fact]
    public async Task Claim_gives_a_free_design_and_a_paid_one_stays_unpaid()
    {
        using var dir = new TempFolder();
        var free = await PublishAsync(dir, "Free frame", 0);
        var paid = await PublishAsync(dir, "Gold frame", 499);
        // 499 cents shows as 4.99 EUR; swapping the comma keeps the check independent of the
        // culture's decimal separator.
        Assert.Equal(("4.99 EUR", true), (paid.PriceLabel.Replace(',', '.'), paid.ForSale));

        Assert.NotNull(await _api.ClaimAsync(free.Slug));
        // Only the free design can be claimed; the paid one returns null and stays out of the
        // collection.
        Assert.Null(await _api.ClaimAsync(paid.Slug));
        var owned = await _api.GetCollectionAsync();
        Assert.Equal([free.Slug], owned!.Select(o => o.Slug));
        Assert.Equal("free", owned![0].Source);
        // Downloading a paid design that is not owned throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.DownloadPackageAsync(paid, dir.File("paid.layonart")));

        // Without a licence the collection cannot be read and comes back null.
        LicenseState.Current = null;
        Assert.Null(await _api.GetCollectionAsync());
    }

    [Fact]
    public async Task Usage_events_are_flushed_to_the_server()
    {
        var log = new ArtEventLog();
        var query = "wedding " + Guid.NewGuid().ToString("N");
        log.Add(new ArtEventItem("search", Query: query, Results: 3));
        log.Add(new ArtEventItem("apply", "beach"));
        await log.FlushAsync(_api, "en");
        // Only one batch on the server may hold the query, so this second flush must send nothing
        // again.
        await log.FlushAsync(_api, "en");

        // The server keeps each received batch in events.json under its data folder.
        var kept = File.ReadAllText(Path.Combine(StandInHost.DataDir, "art", "events.json"));
        var batch = JsonSerializer.Deserialize<List<JsonElement>>(kept)!.Single(b => b.GetRawText().Contains(query));
        // Both events travel in one batch, together with the language passed to FlushAsync.
        Assert.Equal(2, batch.GetProperty("events").GetArrayLength());
        Assert.Equal("en", batch.GetProperty("lang").GetString());
    }
}
