/*
 * Describes one catalogue title as read from or written to JSON, each property mapped to a
 * camel-case key by its attribute. MediaPage holds a list of these.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record MediaItem
{
    /// <summary>
    /// Every property is required, but Transport.Json reads each key as optional, so a missing key
    /// leaves a default.
    /// </summary>
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("overview")]
    public required string Overview { get; init; }

    [JsonPropertyName("posterPath")]
    public required string PosterPath { get; init; }

    [JsonPropertyName("backdropPath")]
    public required string BackdropPath { get; init; }

    [JsonPropertyName("releaseDate")]
    public required string ReleaseDate { get; init; }

    [JsonPropertyName("rating")]
    public required double Rating { get; init; }

    [JsonPropertyName("posterUrl")]
    public required string PosterUrl { get; init; }

    [JsonPropertyName("backdropUrl")]
    public required string BackdropUrl { get; init; }
}
