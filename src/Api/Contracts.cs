/*
 * Immutable records that System.Text.Json fills from the engine's JSON replies, each property
 * bound to a fixed key by its attribute. Every property is required, but Transport.Json reads each
 * key as optional, so a missing key leaves the default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SubtitleList
{
    /// <summary>
    /// Record equality compares this list by reference, so two replies with identical subtitles
    /// still give unequal records.
    /// </summary>
    [JsonPropertyName("subtitles")]
    public required List<Subtitle> Subtitles { get; init; }
}

public sealed record TextMatch
{
    /// <summary>
    /// Nothing here checks that Start and Length are non-negative or fit inside the subtitle text,
    /// so callers must check before slicing.
    /// </summary>
    [JsonPropertyName("start")]
    public required int Start { get; init; }

    [JsonPropertyName("length")]
    public required int Length { get; init; }
}

public sealed record DeviceAuth
{
    [JsonPropertyName("deviceCode")]
    public required string DeviceCode { get; init; }

    [JsonPropertyName("userCode")]
    public required string UserCode { get; init; }

    [JsonPropertyName("verificationUrl")]
    public required string VerificationUrl { get; init; }

    [JsonPropertyName("verificationUrlComplete")]
    public required string VerificationUrlComplete { get; init; }

    [JsonPropertyName("intervalSeconds")]
    public required int IntervalSeconds { get; init; }

    /// <summary>
    /// The expiry is kept as the raw reply string; nothing here parses it as a time.
    /// </summary>
    [JsonPropertyName("expiresAt")]
    public required string ExpiresAt { get; init; }
}

public sealed record TitlePick
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    [JsonPropertyName("infoHash")]
    public required string InfoHash { get; init; }

    [JsonPropertyName("releaseTitle")]
    public required string ReleaseTitle { get; init; }

    [JsonPropertyName("updatedAt")]
    public required string UpdatedAt { get; init; }
}

public sealed record TonightItem
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    /// <summary>
    /// A nullable int: "season": null deserializes, and a reply without the key reads as null
    /// too.
    /// </summary>
    [JsonPropertyName("season")]
    public required int? Season { get; init; }

    [JsonPropertyName("episode")]
    public required int? Episode { get; init; }

    [JsonPropertyName("episodeName")]
    public required string EpisodeName { get; init; }

    [JsonPropertyName("imageUrl")]
    public required string ImageUrl { get; init; }

    [JsonPropertyName("posterUrl")]
    public required string PosterUrl { get; init; }

    [JsonPropertyName("runtimeMinutes")]
    public required int? RuntimeMinutes { get; init; }

    [JsonPropertyName("from")]
    public required TonightItemFrom From { get; init; }

    [JsonPropertyName("chip")]
    public required TonightItemChip Chip { get; init; }
}

public sealed record SyncResult
{
    /// <summary>
    /// The three counts are read independently; nothing here checks that Inserted plus Updated
    /// stays within Total.
    /// </summary>
    [JsonPropertyName("total")]
    public required int Total { get; init; }

    [JsonPropertyName("inserted")]
    public required int Inserted { get; init; }

    [JsonPropertyName("updated")]
    public required int Updated { get; init; }
}
