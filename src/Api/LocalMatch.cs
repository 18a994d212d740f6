/*
 * JSON record of the movie or episode a local video was matched to, with its category, TMDB id,
 * title, poster URL and a By value.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record LocalMatch
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; set; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; set; }

    /// <summary>
    /// Season and episode are nullable: null, or a key left out, reads as null.
    /// </summary>
    [JsonPropertyName("season")]
    public required int? Season { get; set; }

    [JsonPropertyName("episode")]
    public required int? Episode { get; set; }

    [JsonPropertyName("title")]
    public required string Title { get; set; }

    [JsonPropertyName("posterUrl")]
    public required string PosterUrl { get; set; }

    [JsonPropertyName("by")]
    public required LocalMatchBy By { get; set; }
}
