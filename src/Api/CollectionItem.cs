/*
 * Describes one saved torrent as the web API exchanges it, with System.Text.Json mapping each
 * property to its camelCase key. Every property except DeviceRequests is marked required, but
 * Transport.Json reads each key as optional, so a payload that lacks one leaves the default.
 * Timestamps stay as the raw strings the API sends and are not parsed here.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// A torrent in the Cloud Collection, tied to one debrid service.
/// </summary>
public sealed record CollectionItem
{
    /// <summary>
    /// Identifies the collection entry itself, as distinct from RemoteId, which the debrid service
    /// assigns.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    /// <summary>magnet:?xt=urn:btih:&lt;40 hex&gt;…</summary>
    [JsonPropertyName("magnet")]
    public required string Magnet { get; init; }

    /// <summary>40-hex lowercase SHA-1 info-hash.</summary>
    [JsonPropertyName("infoHash")]
    public required string InfoHash { get; init; }

    /// <summary>
    /// Origin and Service are enums; whether they are written as names or numbers depends on the
    /// serializer options in use.
    /// </summary>
    [JsonPropertyName("origin")]
    public required CollectionItemOrigin Origin { get; init; }

    /// <summary>
    /// This is the one service that RemoteId, RemoteStatus and RemoteProgress refer to.
    /// </summary>
    [JsonPropertyName("service")]
    public required DebridService Service { get; init; }

    /// <summary>
    /// Whatever ID the debrid service uses once the torrent is attached to
    /// an account.
    /// </summary>
    [JsonPropertyName("remoteId")]
    public required string RemoteId { get; init; }

    /// <summary>
    /// Short status line reported by the debrid service.
    /// </summary>
    [JsonPropertyName("remoteStatus")]
    public required string? RemoteStatus { get; init; }

    /// <summary>
    /// Sync progress as a fraction 0..1.
    /// </summary>
    [JsonPropertyName("remoteProgress")]
    public required double? RemoteProgress { get; init; }

    /// <summary>ISO-8601 timestamp of the last remote status sync.</summary>
    [JsonPropertyName("lastSyncedAt")]
    public required string? LastSyncedAt { get; init; }

    /// <summary>
    /// Null when no playback status is set.
    /// </summary>
    [JsonPropertyName("status")]
    public required PlaybackStatus? Status { get; init; }

    /// <summary>
    /// Files of the torrent as resolved by the remote service.
    /// </summary>
    [JsonPropertyName("files")]
    public required List<CollectionFile> Files { get; init; }

    /// <summary>
    /// Device requests attached to this collection item, or `null`/omitted
    /// when there are none.
    /// </summary>
    [JsonPropertyName("deviceRequests")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DeviceRequest>? DeviceRequests { get; init; }

    /// <summary>ISO-8601 timestamp when this collection item was first created.</summary>
    [JsonPropertyName("createdAt")]
    public required string CreatedAt { get; init; }

    /// <summary>ISO-8601 timestamp of the last update to this collection item.</summary>
    [JsonPropertyName("updatedAt")]
    public required string UpdatedAt { get; init; }
}
