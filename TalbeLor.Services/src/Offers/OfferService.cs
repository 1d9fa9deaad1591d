using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalbeLor.Services.Offers;

/// <summary>One discounted upgrade from the shop, unwrapped and ready to show.</summary>
public sealed record Offer(string Name, string Headline, string HeadlineRo,
    string OfferPrice, string FullPrice, DateTimeOffset EndsAt, string Url)
{
    /// <summary>
    /// An offer counts as over at the exact instant it ends, not only after.
    /// </summary>
    public bool IsOver(DateTimeOffset now) => EndsAt <= now;
}

/// <summary>
/// What the shop answered: the offer running right now, and when the
/// next one begins. Either or both may be absent - an advert that is
/// not there is the common case, not an error.
/// </summary>
public sealed record OfferAnswer(Offer? Current, DateTimeOffset? StartsAt);

/// <summary>
/// Asks the shop whether a discounted upgrade is running.
/// </summary>
/// <remarks>
/// A plain GET with no body and no account.
/// <para>
/// A failed check resolves to no offer.
/// </para>
/// </remarks>
public sealed class OfferService
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address("https://shop.example")),
        Timeout = TimeSpan.FromSeconds(10),
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<OfferAnswer?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage response = await Http.GetAsync("/api/offer/", ct);
            // Any non-success status means no offer, the same as a network failure, so callers
            // never see an error code.
            return !response.IsSuccessStatusCode
                ? null
                : Parse(await response.Content.ReadAsStringAsync(ct));
        }
        catch (Exception ex) when (ex is
            HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            ServiceHost.Error("offer check failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Read the shop's answer. Public for the tests; a body that is
    /// not the shape the API promises yields nothing rather than an
    /// exception, so the caller has exactly one way to say "no offer".
    /// </summary>
    public static OfferAnswer? Parse(string json)
    {
        Body? body;
        try
        {
            body = JsonSerializer.Deserialize<Body>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (body is null) return null;

        // A time with no offset is read as UTC rather than local time, so "2030-01-01T10:00"
        // starts at 10:00 UTC.
        DateTimeOffset? starts = DateTimeOffset.TryParse(body.StartsAt,
            null,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset parsedStarts)
                ? parsedStarts
                : null;

        // An offer with no end time, headline or link is not shown at all. Only a start time for
        // the next offer survives, and if there is none the answer is null.
        if (!body.Active
            || !DateTimeOffset.TryParse(body.EndsAt, null,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset ends)
            || string.IsNullOrWhiteSpace(body.Headline)
            || string.IsNullOrWhiteSpace(body.Url))
            return starts.HasValue ? new OfferAnswer(null, starts) : null;

        string headline = body.Headline.Trim();
        // A missing name falls back to the headline, and missing prices become empty strings
        // rather than null.
        return new OfferAnswer(new Offer(
                string.IsNullOrWhiteSpace(body.Name) ? headline : body.Name.Trim(),
                headline,
                // Same logic as the name: an unset or empty translation
                // reads in English rather than going dark.
                string.IsNullOrWhiteSpace(body.HeadlineRo) ? headline : body.HeadlineRo.Trim(),
                body.OfferPrice?.Trim() ?? "",
                body.FullPrice?.Trim() ?? "",
                ends,
                ServiceHost.OwnLinkOr(body.Url, "https://shop.example/buy/")),
            starts);
    }

    private sealed class Body
    {
        [JsonPropertyName("active")] public bool Active { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("headline")] public string? Headline { get; set; }
        [JsonPropertyName("headline_ro")] public string? HeadlineRo { get; set; }
        [JsonPropertyName("offer_price")] public string? OfferPrice { get; set; }
        [JsonPropertyName("full_price")] public string? FullPrice { get; set; }
        [JsonPropertyName("starts_at")] public string? StartsAt { get; set; }
        [JsonPropertyName("ends_at")] public string? EndsAt { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }
}
