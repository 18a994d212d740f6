/*
 * Request bodies for resolving playback, saving watch progress and reporting a version's tracks,
 * each an immutable record with fixed JSON keys. Members marked WhenWritingNull leave their key
 * out of the JSON entirely when null, while `required` members must be set when the record is
 * constructed.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Only Service and Magnet must be given; season, episode, names, RemoteId and Relayed are sent
/// only when set.
/// </summary>
public sealed record ResolvePlaybackBody
{
    [JsonPropertyName("season")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Season { get; init; }

    [JsonPropertyName("episode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Episode { get; init; }

    [JsonPropertyName("episodeName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EpisodeName { get; init; }

    [JsonPropertyName("fileName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FileName { get; init; }

    [JsonPropertyName("service")]
    public required DebridService Service { get; init; }

    [JsonPropertyName("magnet")]
    public required string Magnet { get; init; }

    [JsonPropertyName("remoteId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RemoteId { get; init; }

    [JsonPropertyName("relayed")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DeviceResponse>? Relayed { get; init; }
}

public sealed record SaveProgressBody
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }

    [JsonPropertyName("season")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Season { get; init; }

    [JsonPropertyName("episode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Episode { get; init; }

    [JsonPropertyName("positionSeconds")]
    public required double PositionSeconds { get; init; }

    [JsonPropertyName("durationSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DurationSeconds { get; init; }
}

public sealed record ReportVersionTracksBody
{
    /// <summary>
    /// Required yet nullable, with no ignore condition: callers must set it, and a null is written
    /// as an explicit JSON null rather than dropped.
    /// </summary>
    [JsonPropertyName("fileIndex")]
    public required int? FileIndex { get; init; }

    [JsonPropertyName("audio")]
    public required List<string> Audio { get; init; }

    /// <summary>
    /// Left out when null, unlike Audio, which is always written and may be an empty array.
    /// </summary>
    [JsonPropertyName("subtitles")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Subtitles { get; init; }
}
