using System.Net.Http.Json;
using System.Text.Json;
using TalbeLor.Core.Texts;

namespace TalbeLor.Services.Support;

/// <summary>Sends problem reports to the support desk.</summary>
public sealed class SupportApiClient
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServiceHost.Address(ServiceHost.BaseUrl)),
        Timeout = TimeSpan.FromSeconds(30),
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>POST /api/support/tickets/ — true once the desk has the ticket; otherwise the message to show.</summary>
    public async Task<(bool Sent, string? Error)> SubmitAsync(SupportTicket ticket, CancellationToken ct = default)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync("/api/support/tickets/", ticket, Json, ct);
            if (response.IsSuccessStatusCode) return (true, null);

            ServiceHost.Note($"Support ticket: server returned {(int)response.StatusCode}.");
            // A refusal of the request itself reads differently from a desk that is down.
            return (false, (int)response.StatusCode is >= 400 and < 500
                ? EngineStrings.TheSupportServiceRejectedTheRequestPleaseTry
                : string.Format(EngineStrings.CouldnTSendYourMessageCode, (int)response.StatusCode));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            ServiceHost.Error("Support ticket: network failure", e);
            return (false, EngineStrings.CouldnTConnectToTheServerCheckYourInternet);
        }
    }
}
