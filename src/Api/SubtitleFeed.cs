/*
 * Pairs the imdbId key with a URL.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SubtitleFeed
{
    [JsonPropertyName("imdbId")]
    public required string ImdbId { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }
}
