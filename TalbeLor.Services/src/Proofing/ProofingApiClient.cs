using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TalbeLor.Core.Texts;
using TalbeLor.Rendering;

namespace TalbeLor.Services.Proofing;

/// <summary>
/// The proofing server's client: sends an album's spreads for the client to review, reads the
/// review's status, uploads a new revision and closes the review once the album goes to print.
/// Every call is made with the photographer's proofing key and returns a result instead of throwing;
/// only a cancellation asked for by the caller is thrown.
/// </summary>
public sealed class ProofingApiClient
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address(ServiceHost.BaseUrl)),
        Timeout = TimeSpan.FromSeconds(120),
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>One rendered spread: its order in the album, its JPEG and the numbered photos on it.</summary>
    public sealed record SpreadImage(int Order, byte[] Jpeg, IReadOnlyList<ProofPhotoNumbering.NumberedPhoto> Photos);

    /// <summary>POST /api/proofing/sessions/ — a new proof of these spreads for the client.</summary>
    public async Task<ProofCreateResult> CreateSessionAsync(string apiKey, string title,
        string photographerEmail, string photographerName, string clientEmail, string clientName,
        IReadOnlyList<SpreadImage> spreads, CancellationToken ct = default)
    {
        var form = Upload(spreads);
        form.Add(new StringContent(title), "title");
        form.Add(new StringContent(photographerEmail), "photographer_email");
        form.Add(new StringContent(photographerName), "photographer_name");
        form.Add(new StringContent(clientEmail), "client_email");
        form.Add(new StringContent(clientName), "client_name");
        var (data, error, unauthorized) = await SendAsync<CreateSessionResponse>(HttpMethod.Post, "/api/proofing/sessions/", apiKey, form, true, ct);
        return new ProofCreateResult(data is not null, error ?? "", data, unauthorized);
    }

    /// <summary>GET /api/proofing/sessions/{token}/ — the review so far: its status, revision and the client's word on each spread.</summary>
    public async Task<ProofStatusResult> GetStatusAsync(string apiKey, string? token, CancellationToken ct = default)
    {
        var (data, error, unauthorized) = await SendAsync<ProofStatusInfo>(HttpMethod.Get, SessionPath(token), apiKey, null, false, ct);
        return new ProofStatusResult(data is not null, error ?? "", data, unauthorized);
    }

    /// <summary>POST /api/proofing/sessions/{token}/revisions/ — a new revision: all spreads, or with <paramref name="partial"/> only the changed ones.</summary>
    public async Task<ProofRevisionResult> UploadRevisionAsync(string apiKey, string token,
        IReadOnlyList<SpreadImage> spreads, bool partial, CancellationToken ct = default)
    {
        var form = Upload(spreads);
        form.Add(new StringContent(partial ? "true" : "false"), "partial");
        var (data, error, unauthorized) = await SendAsync<RevisionResponse>(HttpMethod.Post, SessionPath(token) + "revisions/", apiKey, form, true, ct);
        return new ProofRevisionResult(data is not null, error ?? "", data?.Revision ?? 0, data?.Spreads ?? 0, unauthorized);
    }

    /// <summary>POST /api/proofing/sessions/{token}/printed/ — the album went to print; the review closes.</summary>
    public async Task<ProofActionResult> MarkPrintedAsync(string apiKey, string token, CancellationToken ct = default)
    {
        var (data, error, unauthorized) = await SendAsync<ActionResponse>(HttpMethod.Post, SessionPath(token) + "printed/", apiKey, null, false, ct);
        return new ProofActionResult(data is not null, error ?? "", unauthorized);
    }

    private static string SessionPath(string? token) => "/api/proofing/sessions/" + Uri.EscapeDataString(token ?? "") + "/";

    /// <summary>The spreads as a form: one JPEG per spread ("spread_N") and, as "spreads", where each numbered photo sits.</summary>
    private static MultipartFormDataContent Upload(IReadOnlyList<SpreadImage> spreads)
    {
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(JsonSerializer.Serialize(spreads.Select(s => new { s.Order, s.Photos }), Json)), "spreads");
        foreach (var spread in spreads)
        {
            var jpeg = new ByteArrayContent(spread.Jpeg);
            jpeg.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            string name = "spread_" + spread.Order.ToString(CultureInfo.InvariantCulture);
            form.Add(jpeg, name, name + ".jpg");
        }
        return form;
    }

    /// <summary>
    /// A rejected key comes back as unauthorized, so the caller can ask for it again; other failures
    /// as the message to show.
    /// </summary>
    private static async Task<(T? Data, string? Error, bool Unauthorized)> SendAsync<T>(HttpMethod method, string path,
        string apiKey, HttpContent? content, bool upload, CancellationToken ct) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(method, path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            using var response = await Http.SendAsync(request, ct);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return (null, EngineStrings.APIKeyRejectedByTheServerEnterYourServerS, true);
            if (!response.IsSuccessStatusCode)
                return (null, string.Format(upload ? EngineStrings.TheServerReturnedAnErrorHTTPWhileReceiving
                                                   : EngineStrings.RequestFailedCode, (int)response.StatusCode), false);
            var data = await response.Content.ReadFromJsonAsync<T>(Json, ct);
            return (data, data is null ? EngineStrings.TheServerGaveNoAnswer : null, false);
        }
        catch (Exception e) when (!ct.IsCancellationRequested && e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            ServiceHost.Error("Proofing: " + path + " failed", e);
            return (null, EngineStrings.CouldnTConnectToTheServerCheckYourInternet2, false);
        }
    }

    private sealed class RevisionResponse
    {
        public int Revision { get; init; }
        public int Spreads { get; init; }
    }

    private sealed class ActionResponse
    {
        public string? Status { get; init; }
    }
}
