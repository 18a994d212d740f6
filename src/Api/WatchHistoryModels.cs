/*
 * Wire shapes for saved watch-later entries and per-title resume state. WatchLaterItem relies on
 * Kind to decide which of its fields carry meaning, while WatchProgress always names a concrete
 * season and episode. Every member is marked required, but Transport.Json reads each key as
 * optional, so a payload that omits one leaves the default.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Which saved list an entry lives in.
/// </summary>
public enum WatchLaterItemKind
{
    /// <summary>The whole title — a movie, or a series overall.</summary>
    [JsonStringEnumMemberName("title")] Title,

    /// <summary>One season of a series.</summary>
    [JsonStringEnumMemberName("season")] Season,

    /// <summary>A single episode of a series.</summary>
    [JsonStringEnumMemberName("episode")] Episode,
}

/// <summary>
/// One "watch later" entry.
///
/// For a <c>title</c> entry: <c>episode</c>, <c>episodeCount</c>, and <c>watchedEpisodes</c> are meaningless
/// and come back null/0. For an <c>episode</c> entry, those are what let the card show "1 of 26 watched" and
/// "S3 E1" without a TMDB round-trip per episode.
/// </summary>
public sealed record WatchLaterItem
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    [JsonPropertyName("kind")]
    public required WatchLaterItemKind Kind { get; init; }

    /// <summary>
    /// Nullable: a null value is accepted, as a title entry sends for episode.
    /// </summary>
    [JsonPropertyName("season")]
    public required int? Season { get; init; }

    [JsonPropertyName("episode")]
    public required int? Episode { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    /// <summary>The drawer line under the title ("3 seasons", "S3 E1", "1h 35m"…).</summary>
    [JsonPropertyName("subtitle")]
    public required string? Subtitle { get; init; }

    [JsonPropertyName("posterUrl")]
    public required string? PosterUrl { get; init; }

    /// <summary>The wide still/backdrop — episode entries only.</summary>
    [JsonPropertyName("imageUrl")]
    public required string? ImageUrl { get; init; }

    /// <summary>Movies and episodes only — null for a series, which has no single runtime.</summary>
    [JsonPropertyName("runtimeMinutes")]
    public required int? RuntimeMinutes { get; init; }

    /// <summary>Series only — how many episodes the title has.</summary>
    [JsonPropertyName("episodeCount")]
    public required int? EpisodeCount { get; init; }

    /// <summary>Series only — how many of those the user has already watched.</summary>
    [JsonPropertyName("watchedEpisodes")]
    public required int? WatchedEpisodes { get; init; }

    /// <summary>Episode entries only — the resume position, carried along so it survives a restart.</summary>
    [JsonPropertyName("positionSeconds")]
    public required int PositionSeconds { get; init; }

    /// <summary>
    /// Nullable, unlike PositionSeconds, which is a plain int, so every entry, title ones included,
    /// must carry a numeric position.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public required int? DurationSeconds { get; init; }

    /// <summary>
    /// Kept as the server's string; no date parsing or ordering happens in this record.
    /// </summary>
    [JsonPropertyName("addedAt")]
    public required string AddedAt { get; init; }
}

/// <summary>
/// A title's watch state, with the resume position of the episode it refers to.
/// </summary>
public sealed record WatchProgress
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    /// <summary>
    /// Plain ints here, unlike WatchLaterItem, so a progress reply with a null season or episode
    /// fails to deserialize, and a missing one reads as 0.
    /// </summary>
    [JsonPropertyName("season")]
    public required int Season { get; init; }

    [JsonPropertyName("episode")]
    public required int Episode { get; init; }

    [JsonPropertyName("positionSeconds")]
    public required int PositionSeconds { get; init; }

    [JsonPropertyName("durationSeconds")]
    public required int? DurationSeconds { get; init; }

    /// <summary>
    /// Sent on its own rather than worked out from position against duration, which may be null.
    /// </summary>
    [JsonPropertyName("completed")]
    public required bool Completed { get; init; }

    /// <summary>
    /// Left as the raw server string, like AddedAt.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public required string UpdatedAt { get; init; }
}
