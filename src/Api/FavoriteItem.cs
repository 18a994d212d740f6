/*
 * Describes one favorite title as the backend sends it. Episode fields are filled only for shows
 * and are null for movies. Every property is marked required, but Transport.Json reads each key
 * as optional, so a payload that lacks one leaves the default. Status and Reason
 * together mark a show as new or in its grace window, and progress travels as whole seconds.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>A favorite title.</summary>
public sealed record class FavoriteItem
{
    /// <summary>Which TMDB surface this title belongs to.</summary>
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; set; }

    /// <summary>
    /// Paired with Category, since the number alone does not say whether it is a movie or a show.
    /// </summary>
    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; set; }

    [JsonPropertyName("title")]
    public required string Title { get; set; }

    /// <summary>
    /// Two separate image addresses are carried, both as strings.
    /// </summary>
    [JsonPropertyName("posterUrl")]
    public required string PosterUrl { get; set; }

    [JsonPropertyName("imageUrl")]
    public required string ImageUrl { get; set; }

    /// <summary>
    /// `status` is a favorites-only flag that marks episodes that are new or still
    /// inside the grace window. Null for movie favorites and fully-read shows.
    /// </summary>
    [JsonPropertyName("status")]
    public required FavoriteItemStatus? Status { get; set; }

    /// <summary>
    /// Why the item is in its current state — distinguishes a show whose newest
    /// episode aired today ("new") from one whose newest aired recently and is now
    /// in its grace window ("grace").
    /// </summary>
    [JsonPropertyName("reason")]
    public required FavoriteItemReason? Reason { get; set; }

    /// <summary>Season number. Null for movie favorites.</summary>
    [JsonPropertyName("season")]
    public required int? Season { get; set; }

    /// <summary>Episode number. Null for movie favorites.</summary>
    [JsonPropertyName("episode")]
    public required int? Episode { get; set; }

    /// <summary>Episode name. Null for movie favorites.</summary>
    [JsonPropertyName("episodeName")]
    public required string? EpisodeName { get; set; }

    /// <summary>Episode air date (YYYY-MM-DD). Null for movie favorites.</summary>
    [JsonPropertyName("airDate")]
    public required string? AirDate { get; set; }

    /// <summary>Resume position in seconds — earlier of movie/episode state.</summary>
    [JsonPropertyName("positionSeconds")]
    public required int PositionSeconds { get; set; }

    /// <summary>Total runtime in seconds.</summary>
    [JsonPropertyName("durationSeconds")]
    public required int? DurationSeconds { get; set; }

    /// <summary>
    /// A plain flag sent alongside Status; it is never derived from Status here.
    /// </summary>
    [JsonPropertyName("unseen")]
    public required bool Unseen { get; set; }

    /// <summary>
    /// Kept as a raw string; code that sorts or compares by it must parse it first.
    /// </summary>
    [JsonPropertyName("addedAt")]
    public required string AddedAt { get; set; }
}
