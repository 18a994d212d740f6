/*
 * Holds one "keep watching" entry as a required-key JSON record that pairs a title and episode
 * with the playback position reached. Dates stay as raw strings.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// One "keep watching" entry — the title, episode and playback position the
/// user last reached.
/// </summary>
public sealed record ContinueItem
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("season")]
    public required int Season { get; init; }

    [JsonPropertyName("episode")]
    public required int Episode { get; init; }

    [JsonPropertyName("episodeName")]
    public required string EpisodeName { get; init; }

    [JsonPropertyName("imageUrl")]
    public required string ImageUrl { get; init; }

    [JsonPropertyName("posterUrl")]
    public required string PosterUrl { get; init; }

    /// <summary>
    /// The position is in whole seconds. With DurationSeconds at 3600, a PositionSeconds of 1800 is
    /// halfway through.
    /// </summary>
    [JsonPropertyName("positionSeconds")]
    public required int PositionSeconds { get; init; }

    /// <summary>
    /// The duration may be null, so any progress fraction must handle its absence. The key itself
    /// is still required.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public required int? DurationSeconds { get; init; }

    [JsonPropertyName("state")]
    public required ContinueItemState State { get; init; }

    [JsonPropertyName("updatedAt")]
    public required string UpdatedAt { get; init; }
}
