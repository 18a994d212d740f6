/*
 * Models the JSON reply to one add-on probe: the probed address and the success flag must always
 * be set, while the manifest, catalog entries and streams are optional payloads that are present
 * only when the call produced them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Response envelope for one addon probe call.
///
/// Carries the provenance of the call (<see cref="Url"/>), a
/// success flag (<see cref="Ok"/>) and whichever of
/// <see cref="Manifest"/>, <see cref="Metas"/>, <see cref="Streams"/>
/// the call produced.
///
/// Wire format: <c>{"url": ..., "ok": ..., "manifest"?: ..., "metas"?: [...], "streams"?: [...]}</c>.
/// <see cref="JsonIgnoreCondition.WhenWritingNull"/> keeps unused
/// slots off the wire.
/// </summary>
public sealed record AddonAnswer
{
    /// <summary>The base URL the probe was sent to.</summary>
    [JsonPropertyName("url")]
    public required string Url { get; set; }

    /// <summary>
    /// Success flag of the probe call.
    /// </summary>
    [JsonPropertyName("ok")]
    public required bool Ok { get; set; }

    /// <summary>
    /// Null when the probe returned no manifest; a reply without this key also reads back as null.
    /// </summary>
    [JsonPropertyName("manifest")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AddonManifest? Manifest { get; set; }

    [JsonPropertyName("metas")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AddonMeta>? Metas { get; set; }

    /// <summary>
    /// Only null is dropped on write; an empty list is still written as [].
    /// </summary>
    [JsonPropertyName("streams")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<RawStream>? Streams { get; set; }
}
