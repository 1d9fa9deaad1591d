using System.Text.Json.Serialization;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// What every licence-server answer carries: a status ("ok" or "error") and, with a refusal, the
/// server's own message for the user.
/// </summary>
internal abstract class ApiResponse
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }

    /// <summary>True when the server says the call failed.</summary>
    [JsonIgnore]
    public bool IsError => string.Equals(Status, "error", StringComparison.OrdinalIgnoreCase);

    /// <summary>The server's message, or null when it gave none (the caller then words its own).</summary>
    [JsonIgnore]
    public string? ErrorText => string.IsNullOrWhiteSpace(Message) ? null : Message.Trim();
}
