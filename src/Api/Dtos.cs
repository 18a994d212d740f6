/*
 * Records serialized with System.Text.Json as request bodies, each property bound to a fixed JSON
 * key. Required members must be set in the object initializer. Nullable optional members drop
 * their key when null, so the backend sees a missing key rather than an explicit null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record RankSourcesBody
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    /// <summary>
    /// Season and Episode are set or left out separately. Nothing here checks that they come
    /// together or are positive.
    /// </summary>
    [JsonPropertyName("season"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Season { get; init; }

    [JsonPropertyName("episode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Episode { get; init; }

    [JsonPropertyName("maxResolution"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Resolution? MaxResolution { get; init; }

    [JsonPropertyName("includeLowQuality"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IncludeLowQuality { get; init; }

    /// <summary>
    /// An empty list is not null, so it is still written as []. Only null removes the key.
    /// </summary>
    [JsonPropertyName("audioCodecs"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AudioCodec>? AudioCodecs { get; init; }

    [JsonPropertyName("videoCodecs"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<VideoCodec>? VideoCodecs { get; init; }

    [JsonPropertyName("dynamicRanges"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DynamicRange>? DynamicRanges { get; init; }

    /// <summary>
    /// AudioLanguage and AudioLanguages are separate keys; one, both or neither may be sent.
    /// </summary>
    [JsonPropertyName("audioLanguage"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioLanguage { get; init; }

    [JsonPropertyName("audioLanguages"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? AudioLanguages { get; init; }

    /// <summary>
    /// Properties are written in declaration order, so imdbId and feeds follow the optional filters
    /// in the output.
    /// </summary>
    [JsonPropertyName("imdbId")]
    public required string ImdbId { get; init; }

    [JsonPropertyName("feeds")]
    public required List<RankSourcesBodyFeedItem> Feeds { get; init; }
}

public sealed record RankSubtitlesBody
{
    /// <summary>
    /// Subtitles is the only required member, and it is always written.
    /// </summary>
    [JsonPropertyName("subtitles")]
    public required List<RawSubtitle> Subtitles { get; init; }

    [JsonPropertyName("languages"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Languages { get; init; }

    [JsonPropertyName("filename"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Filename { get; init; }
}

/// <summary>
/// Carries the same identifying keys as RankSourcesBody, without any source filters.
/// </summary>
public sealed record AddToWatchLaterBody
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    [JsonPropertyName("season"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Season { get; init; }

    [JsonPropertyName("episode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Episode { get; init; }
}

public sealed record ReorderWatchLaterBody
{
    /// <summary>
    /// The list order is the requested order. Duplicates or an empty list are passed through
    /// unchecked.
    /// </summary>
    [JsonPropertyName("ids")]
    public required List<string> Ids { get; init; }
}
