/*
 * A single search result for a title, mapped to camelCase JSON keys; every member is required, but
 * Transport.Json reads a payload that lacks one with that member at its default.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SearchHit
{
    /// <summary>
    /// The id is numeric here, whereas watch-later entries use a string id.
    /// </summary>
    [JsonPropertyName("id")] public required int Id { get; init; }
    [JsonPropertyName("category")] public required MediaCategory Category { get; init; }
    [JsonPropertyName("title")] public required string Title { get; init; }
    [JsonPropertyName("overview")] public required string Overview { get; init; }
    /// <summary>
    /// Raw paths and full URLs arrive side by side, and nothing here derives one from the other.
    /// </summary>
    [JsonPropertyName("posterPath")] public required string PosterPath { get; init; }
    [JsonPropertyName("backdropPath")] public required string BackdropPath { get; init; }
    [JsonPropertyName("releaseDate")] public required string ReleaseDate { get; init; }
    [JsonPropertyName("rating")] public required double Rating { get; init; }
    [JsonPropertyName("posterUrl")] public required string PosterUrl { get; init; }
    [JsonPropertyName("backdropUrl")] public required string BackdropUrl { get; init; }
    [JsonPropertyName("match")] public required TextMatch Match { get; init; }
}
