/*
 * Describes one stream source read from or sent to the backend, with each property bound to a
 * camelCase JSON key through JsonPropertyName. Every member except VideoSupported is required, but
 * Transport.Json reads each key as optional, so a missing key leaves the default, null for the
 * nullable properties. Members are init-only, so an instance
 * changes only by copying with a with expression, except for VideoSupported.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Record equality compares the List members by reference, so two instances read from identical
/// JSON are not equal.
/// </summary>
public sealed record StreamSource
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("provider")]
    public required string Provider { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("quality")]
    public required string Quality { get; init; }

    [JsonPropertyName("sizeLabel")]
    public required string SizeLabel { get; init; }

    [JsonPropertyName("seeders")]
    public required int? Seeders { get; init; }

    [JsonPropertyName("infoHash")]
    public required string? InfoHash { get; init; }

    [JsonPropertyName("fileIndex")]
    public required int? FileIndex { get; init; }

    [JsonPropertyName("fileName")]
    public required string? FileName { get; init; }

    [JsonPropertyName("magnet")]
    public required string? Magnet { get; init; }

    [JsonPropertyName("cachedOn")]
    public required List<DebridService> CachedOn { get; init; }

    [JsonPropertyName("resolution")]
    public required Resolution? Resolution { get; init; }

    [JsonPropertyName("hdr")]
    public required DynamicRange? Hdr { get; init; }

    [JsonPropertyName("audio")]
    public required string? Audio { get; init; }

    [JsonPropertyName("audioCodec")]
    public required AudioCodec? AudioCodec { get; init; }

    [JsonPropertyName("audioSupported")]
    public required bool? AudioSupported { get; init; }

    [JsonPropertyName("languages")]
    public required List<string>? Languages { get; init; }

    [JsonPropertyName("tracks")]
    public required VersionTracks? Tracks { get; init; }

    [JsonPropertyName("languageMatch")]
    public required bool? LanguageMatch { get; init; }

    [JsonPropertyName("codec")]
    public required VideoCodec? Codec { get; init; }

    /// <summary>
    /// This is the only optional, settable member, so it can be assigned after construction. A null
    /// value is left out of written JSON instead of being written as null.
    /// </summary>
    [JsonPropertyName("videoSupported")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? VideoSupported { get; set; }

    [JsonPropertyName("sourceClass")]
    public required SourceClass? SourceClass { get; init; }

    [JsonPropertyName("group")]
    public required string? Group { get; init; }

    [JsonPropertyName("sizeBytes")]
    public required long? SizeBytes { get; init; }

    /// <summary>
    /// These four flags are non-nullable bools, so a JSON null for any of them makes
    /// deserialization throw.
    /// </summary>
    [JsonPropertyName("isInstant")]
    public required bool IsInstant { get; init; }

    [JsonPropertyName("inSizeBand")]
    public required bool InSizeBand { get; init; }

    [JsonPropertyName("isBest")]
    public required bool IsBest { get; init; }

    [JsonPropertyName("isPick")]
    public required bool IsPick { get; init; }
}
