/*
 * Wraps the website's Art Shop HTTP API: fetching the catalogue, categories and the signed-in
 * customer's collection, claiming and downloading design packages, sending browsing tallies and
 * uploading designs for listing. Every call goes through one shared HttpClient and one set of JSON
 * options, and the private response classes fix the JSON field names each answer is read from.
 * Calls that need a customer read the license key from LicenseState.Current and the device id from
 * DeviceIdentity. Most read calls log network, timeout and JSON failures and return null.
 * GetCatalogAsync, DownloadPackageAsync and PublishAsync let failures reach the caller as
 * exceptions.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Updates;

namespace TalbeLor.Services.Art;

/// <summary>The Art Shop's client for the website's Art Shop API.</summary>
public sealed class ArtApiClient
{
    /// <summary>
    /// One client is shared by every instance. Relative paths such as "/api/art/catalog/" resolve
    /// against its BaseAddress. A request that runs past 60 seconds surfaces as a
    /// TaskCanceledException, which the catch filters below treat like a network failure.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address("https://albumart.example")),
        Timeout = TimeSpan.FromSeconds(60)
    };

    /// <summary>
    /// Web defaults match property names case-insensitively and write them in camelCase. Names that
    /// are already lower-case, such as device_id, pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The published catalogue of pages and albums: free and for sale.</summary>
    public async Task<List<ArtDesignInfo>> GetCatalogAsync(CancellationToken ct = default)
    {
        using var response = await Http.GetAsync("/api/art/catalog/?kinds=page,album", ct);
        // Unlike the other read calls, a failing status throws an HttpRequestException here
        // instead of returning null.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<CatalogResponse>(Json, ct);
        // A null body or a missing "designs" field both give an empty list, so callers cannot tell
        // an empty catalogue from a malformed one.
        return body?.Designs ?? [];
    }

    /// <summary>The catalogue's categories, in their display order.</summary>
    public async Task<List<ArtCategoryInfo>?> GetCategoriesAsync(string? lang, CancellationToken ct = default)
    {
        try
        {
            using var response = await Http.GetAsync("/api/art/categories/?lang=" + Uri.EscapeDataString(lang), ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadFromJsonAsync<CategoriesResponse>(Json, ct);
            // A reply without a "categories" field gives null, the same as a failed request.
            // Otherwise the list is sorted ascending by Order.
            return body?.Categories?.OrderBy(c => c.Order).ToList();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            ServiceHost.Error("ART: categories failed", e);
            return null;
        }
    }

    /// <summary>Everything the signed-in customer has collected, free or paid for.</summary>
    /// <returns>null when online could not check, so the caller keeps what it already has.</returns>
    public async Task<List<ArtOwnedDesign>?> GetCollectionAsync(CancellationToken ct = default)
    {
        // With no key there is nothing to ask, so null tells the caller to keep its current
        // collection without any network call.
        var key = LicenseState.Current?.Key;
        if (string.IsNullOrEmpty(key))
            return null;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/art/collection/");
            request.Headers.Add("X-License-Key", key);
            request.Headers.Add("X-Device-Id", DeviceIdentity.DeviceId);

            using var response = await Http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadFromJsonAsync<CollectionResponse>(Json, ct);
            // A missing "designs" field also gives null, while an empty array gives an empty list,
            // meaning the customer owns nothing.
            return body?.Designs;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            ServiceHost.Error("ART: collection failed", e);
            return null;
        }
    }

    /// <summary>Asks the website for the address a paid page's file is downloaded from. null when it refuses.</summary>
    public async Task<string?> ClaimAsync(string slug, CancellationToken ct = default)
    {
        var key = LicenseState.Current?.Key;
        if (string.IsNullOrEmpty(key))
            return null;

        try
        {
            // The key and device id travel in the JSON body here, not in headers as
            // GetCollectionAsync sends them.
            using var response = await Http.PostAsJsonAsync("/api/art/claim/", new
            {
                slug,
                key,
                device_id = DeviceIdentity.DeviceId
            }, Json, ct);

            if (!response.IsSuccessStatusCode)
                return null;

            var body = await response.Content.ReadFromJsonAsync<ClaimResponse>(Json, ct);
            return body?.DownloadUrl;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            ServiceHost.Error($"ART: claim of {slug} failed", e);
            return null;
        }
    }

    /// <summary>Sends the shop's browsing tallies. A tally lost to a network failure is simply not reported again.</summary>
    public async Task SendEventsAsync(IReadOnlyList<ArtEventItem> events, string? lang, CancellationToken ct = default)
    {
        // An empty batch makes no request at all.
        if (events.Count == 0)
            return;

        // Key is null when no license is active. The Web defaults do not skip nulls, so it is sent
        // as "key": null.
        var body = new
        {
            events = events.Select(e => new
            {
                @event = e.Event,
                slug = e.Slug,
                category = e.Category,
                query = e.Query,
                results = e.Results
            }),
            key = LicenseState.Current?.Key,
            version = ServiceHost.AppVersion,
            platform = UpdateService.Platform,
            lang
        };

        try
        {
            // The response is disposed unread. Only network and timeout failures are caught, so
            // any other exception reaches the caller.
            using var response = await Http.PostAsJsonAsync("/api/art/events/", body, Json, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            ServiceHost.Error("ART: events not sent", e);
        }
    }

    /// <summary>Downloads a design's .lop package to the given path. The design is claimed first; a paid one is fetched from the claim's address.</summary>
    public async Task DownloadPackageAsync(ArtDesignInfo design, string targetPath, CancellationToken ct = default)
    {
        // The claim is made for every design. Its address is used only when the design is not
        // free; a free one downloads from the catalogue's DownloadUrl.
        var claimed = await ClaimAsync(design.Slug, ct);
        var url = design.IsFree
            ? design.DownloadUrl
            : claimed
              ?? throw new InvalidOperationException(EngineStrings.BuyThisDesignFirstItIsNotInYourCollection);

        // Reading only the headers first lets the body stream straight into the file instead of
        // being buffered in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 402 is checked before EnsureSuccessStatusCode so it gives the same readable message as
        // a refused claim rather than a generic HTTP error.
        if (response.StatusCode == HttpStatusCode.PaymentRequired)
            throw new InvalidOperationException(EngineStrings.BuyThisDesignFirstItIsNotInYourCollection);

        response.EnsureSuccessStatusCode();

        // The parent folder is created if needed. File.Create replaces any file already at
        // targetPath.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        await using var file = File.Create(targetPath);
        await response.Content.CopyToAsync(file, ct);
    }

    /// <summary>Uploads a design to the curated shop. Returns the listing that resulted, which is pending approval.</summary>
    public async Task<ArtDesignInfo> PublishAsync(ArtPublishRequest request, CancellationToken ct = default)
    {
        // Unlike the read calls, publishing without a license is an error, not a null result.
        var key = LicenseState.Current?.Key
            ?? throw new InvalidOperationException("No license is active.");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(key), "key");
        form.Add(new StringContent(DeviceIdentity.DeviceId), "device_id");
        form.Add(new StringContent(request.Name), "name");
        form.Add(new StringContent(request.Collection), "collection");
        form.Add(new StringContent(request.Description), "description");
        // Invariant formatting keeps the decimal point, so an aspect of 1.5 is sent as "1.5" even
        // where the user's culture writes "1,5".
        form.Add(new StringContent(request.Aspect.ToString(System.Globalization.CultureInfo.InvariantCulture)), "aspect");
        form.Add(new StringContent(request.PriceCents.ToString(System.Globalization.CultureInfo.InvariantCulture)), "price_cents");
        form.Add(new StringContent(request.Kind), "kind");
        form.Add(new StringContent(request.SpreadCount.ToString(System.Globalization.CultureInfo.InvariantCulture)), "spread_count");
        // The "slug" field is sent only when it names an existing listing.
        if (!string.IsNullOrWhiteSpace(request.ExistingSlug))
            form.Add(new StringContent(request.ExistingSlug), "slug");

        // The chosen categories, one form field each.
        if (request.Categories != null)
            foreach (var slug in request.Categories.DefaultIfEmpty(""))
                form.Add(new StringContent(slug), "categories");

        // The whole package is read into memory and labelled as a zip.
        var packageBytes = await File.ReadAllBytesAsync(request.PackagePath, ct);
        var package = new ByteArrayContent(packageBytes);
        package.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        form.Add(package, "package", Path.GetFileName(request.PackagePath));

        var previewBytes = await File.ReadAllBytesAsync(request.PreviewPath, ct);
        var preview = new ByteArrayContent(previewBytes);
        preview.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        form.Add(preview, "preview", Path.GetFileName(request.PreviewPath));

        // Prefix ++index numbers the fields from one. Three images become showcase_1 to
        // showcase_3. Any images past the sixth are not sent.
        var index = 0;
        foreach (var path in (request.Showcase ?? []).Take(6))
        {
            var bytes = await File.ReadAllBytesAsync(path, ct);
            var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            form.Add(content, $"showcase_{++index}", Path.GetFileName(path));
        }

        using var response = await Http.PostAsync("/api/art/publish/", form, ct);
        // The body is read before the status is checked, so a failed upload can report the
        // server's own message. Without one, the error reads, for example, "The server answered
        // 500."
        var body = await response.Content.ReadFromJsonAsync<PublishResponse>(Json, ct);
        if (!response.IsSuccessStatusCode || body?.Design is null)
            throw new InvalidOperationException(body?.Message ?? $"The server answered {(int)response.StatusCode}.");

        return body.Design;
    }

    /// <summary>
    /// Shape of the catalogue reply. The attribute names are the exact JSON fields read.
    /// </summary>
    private sealed class CatalogResponse
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("designs")] public List<ArtDesignInfo>? Designs { get; set; }
    }

    private sealed class PublishResponse
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("design")] public ArtDesignInfo? Design { get; set; }
    }

    private sealed class CategoriesResponse
    {
        [JsonPropertyName("categories")] public List<ArtCategoryInfo>? Categories { get; set; }
    }

    private sealed class CollectionResponse
    {
        [JsonPropertyName("designs")] public List<ArtOwnedDesign>? Designs { get; set; }
    }

    /// <summary>
    /// Shape of a claim reply. A missing download_url makes ClaimAsync return null, the same as a
    /// refusal.
    /// </summary>
    private sealed class ClaimResponse
    {
        [JsonPropertyName("download_url")] public string? DownloadUrl { get; set; }
    }
}
