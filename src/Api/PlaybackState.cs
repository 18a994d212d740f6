/*
 * Describes one playback request as it advances: Service and Status say where it stands, Progress
 * reports caching, and StreamUrl, Filename and Message fill in later. Most nullable properties are
 * still required, though Transport.Json reads a missing key as null. DeviceRequests alone is left
 * out of written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// The one wire shape both surfaces align to — the app renders it, the
/// on-screen trigger produces it. Every field crosses the wire, so an
/// on-screen play's service, status and stream are visible to the app too.
/// </summary>
public sealed record PlaybackState
{
    /// <summary>Which debrid service produced a playback state — server-side resolution.</summary>
    [JsonPropertyName("service")]
    public required DebridService Service { get; set; }

    /// <summary>
    /// Neither Status nor Service gets a converter attribute here, so their wire form comes from
    /// how those types are declared.
    /// </summary>
    [JsonPropertyName("status")]
    public required PlaybackStatus Status { get; set; }

    /// <summary>The service's id for the remote download, once the file is added.</summary>
    [JsonPropertyName("remoteId")]
    public required string RemoteId { get; set; }

    /// <summary>Download progress in 0–1, present while the file is still being cached.</summary>
    [JsonPropertyName("progress")]
    public required double? Progress { get; set; }

    /// <summary>The resolved direct stream URL once playback is ready; absent until then.</summary>
    [JsonPropertyName("streamUrl")]
    public required string? StreamUrl { get; set; }

    /// <summary>The resolved media filename — lets selection heuristics parse resolution.</summary>
    [JsonPropertyName("filename")]
    public required string? Filename { get; set; }

    /// <summary>Human-readable state for the app to display; absent when there is nothing to say.</summary>
    [JsonPropertyName("message")]
    public required string? Message { get; set; }

    /// <summary>Device requests attached to this state; absent on ordinary states.</summary>
    [JsonPropertyName("deviceRequests")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DeviceRequest>? DeviceRequests { get; set; }
}
