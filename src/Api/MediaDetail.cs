/*
 * Full details of one title as read from JSON: artwork, ids, genres, runtime and counts, seasons,
 * extra backdrops, videos, certification and credits. Every property is required, but
 * Transport.Json reads each key as optional, so a missing key leaves the default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record MediaDetail
{
    [JsonPropertyName("id")]
    public required int Id { get; set; }

    [JsonPropertyName("category")]
    public required MediaCategory Category { get; set; }

    [JsonPropertyName("title")]
    public required string Title { get; set; }

    [JsonPropertyName("overview")]
    public required string Overview { get; set; }

    /// <summary>
    /// Path and URL forms of the poster and backdrop are separate required keys, read as given with
    /// no link between them.
    /// </summary>
    [JsonPropertyName("posterPath")]
    public required string PosterPath { get; set; }

    [JsonPropertyName("backdropPath")]
    public required string BackdropPath { get; set; }

    /// <summary>
    /// Kept as a string: nothing here parses it, so its format is whatever the JSON holds.
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public required string ReleaseDate { get; set; }

    [JsonPropertyName("rating")]
    public required double Rating { get; set; }

    [JsonPropertyName("posterUrl")]
    public required string PosterUrl { get; set; }

    [JsonPropertyName("backdropUrl")]
    public required string BackdropUrl { get; set; }

    [JsonPropertyName("imdbId")]
    public required string ImdbId { get; set; }

    [JsonPropertyName("genres")]
    public required List<string> Genres { get; set; }

    /// <summary>
    /// Runtime and the season and episode counts are required yet nullable, so callers must check
    /// them for null before use.
    /// </summary>
    [JsonPropertyName("runtimeMinutes")]
    public required int? RuntimeMinutes { get; set; }

    [JsonPropertyName("seasonCount")]
    public required int? SeasonCount { get; set; }

    [JsonPropertyName("episodeCount")]
    public required int? EpisodeCount { get; set; }

    /// <summary>
    /// A required list key is satisfied by an empty array.
    /// </summary>
    [JsonPropertyName("seasons")]
    public required List<SeasonSummary> Seasons { get; set; }

    [JsonPropertyName("backdrops")]
    public required List<string> Backdrops { get; set; }

    [JsonPropertyName("videos")]
    public required List<MediaVideo> Videos { get; set; }

    [JsonPropertyName("certification")]
    public required string Certification { get; set; }

    [JsonPropertyName("credits")]
    public required List<Credit> Credits { get; set; }
}
