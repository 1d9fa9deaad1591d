/*
 * Converts an AlbumProject to and from indented camelCase JSON that omits null properties. Both
 * directions share one options instance, so property names round-trip.
 */
using TalbeLor.Core.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalbeLor.Core.Services;

public sealed class ProjectSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string Serialize(AlbumProject project) => JsonSerializer.Serialize(project, Options);

    /// <summary>
    /// A JSON literal null throws InvalidOperationException. Malformed JSON throws a JsonException
    /// from the serializer.
    /// </summary>
    public AlbumProject Deserialize(string json) =>
        JsonSerializer.Deserialize<AlbumProject>(json, Options) ?? throw new InvalidOperationException("Project file is empty or invalid.");
}
