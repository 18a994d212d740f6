/*
 * Records that mirror the catalogue service's JSON. Each property is bound to an explicit
 * camelCase name, not to a naming policy. Every property is required and init-only, but
 * Transport.Json reads each key as optional, so a payload that leaves one out keeps the default.
 * As sealed records, the instances stay immutable and compare by value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SourceList
{
	[JsonPropertyName("imdbId")]
	public required string ImdbId { get; init; }

	[JsonPropertyName("feeds")]
	public required List<SourceFeed> Feeds { get; init; }

	[JsonPropertyName("pick")]
	public required TitlePick Pick { get; init; }

	[JsonPropertyName("sources")]
	public required List<StreamSource> Sources { get; init; }
}

/// <summary>
/// One entry for each feed that was queried for a title, with Ok holding the service's success flag
/// unchanged.
/// </summary>
public sealed record SourceFeed
{
	[JsonPropertyName("feed")]
	public required string Feed { get; init; }

	[JsonPropertyName("ok")]
	public required bool Ok { get; init; }
}

public sealed record SourceFeeds
{
	[JsonPropertyName("imdbId")]
	public required string ImdbId { get; init; }

	[JsonPropertyName("feeds")]
	public required List<SourceFeedTarget> Feeds { get; init; }

	[JsonPropertyName("fallback")]
	public required List<SourceFeedTarget> Fallback { get; init; }
}

/// <summary>
/// The Feeds and Fallback lists in SourceFeeds both hold this shape.
/// </summary>
public sealed record SourceFeedTarget
{
	[JsonPropertyName("feed")]
	public required string Feed { get; init; }

	[JsonPropertyName("url")]
	public required string Url { get; init; }

	/// <summary>
	/// Nullable: the value may be null, or the key left out.
	/// </summary>
	[JsonPropertyName("tokenKind")]
	public required SourceFeedTargetTokenKind? TokenKind { get; init; }
}

public sealed record SeasonSummary
{
	[JsonPropertyName("seasonNumber")]
	public required int SeasonNumber { get; init; }

	[JsonPropertyName("name")]
	public required string Name { get; init; }

	[JsonPropertyName("overview")]
	public required string Overview { get; init; }

	[JsonPropertyName("posterPath")]
	public required string PosterPath { get; init; }

	/// <summary>
	/// The air date is kept as a raw string that nothing here parses or checks.
	/// </summary>
	[JsonPropertyName("airDate")]
	public required string AirDate { get; init; }

	[JsonPropertyName("episodeCount")]
	public required int EpisodeCount { get; init; }

	[JsonPropertyName("posterUrl")]
	public required string PosterUrl { get; init; }
}

public sealed record SeasonDetail
{
	/// <summary>
	/// Unlike SeasonSummary, this record carries TmdbId and the episode list, but no air date,
	/// episode count or poster URL.
	/// </summary>
	[JsonPropertyName("tmdbId")]
	public required int TmdbId { get; init; }

	[JsonPropertyName("seasonNumber")]
	public required int SeasonNumber { get; init; }

	[JsonPropertyName("name")]
	public required string Name { get; init; }

	[JsonPropertyName("overview")]
	public required string Overview { get; init; }

	[JsonPropertyName("posterPath")]
	public required string PosterPath { get; init; }

	[JsonPropertyName("episodes")]
	public required List<Episode> Episodes { get; init; }
}
