/*
 * Holds one subtitle entry from the backend. All five members are required and none is nullable,
 * though Transport.Json reads a missing key as the default.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record Subtitle
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("language")]
    public required string Language { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    [JsonPropertyName("release")]
    public required string Release { get; init; }

    [JsonPropertyName("matchesRelease")]
    public required bool MatchesRelease { get; init; }
}
