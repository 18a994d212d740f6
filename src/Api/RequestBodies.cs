/*
 * Records written by System.Text.Json as request bodies, each property bound to a fixed camelCase
 * JSON key through JsonPropertyName. Required properties must be set when the object is created.
 * Optional nullable properties are left out of the JSON entirely when null, rather than sent as
 * null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record PollTvSignInBody
{
    [JsonPropertyName("deviceCode")]
    public required string DeviceCode { get; set; }
}
/// <summary>
/// Only Magnet is required, so a body with just a magnet serializes to an object with a single key.
/// </summary>
public sealed record AddCollectionMagnetBody
{
    [JsonPropertyName("magnet")]
    public required string Magnet { get; set; }

    [JsonPropertyName("remote"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RemoteReport? Remote { get; set; }

    [JsonPropertyName("relayed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DeviceResponse>? Relayed { get; set; }

    [JsonPropertyName("service"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DebridService? Service { get; set; }

    [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; set; }
}
public sealed record RenameCollectionItemBody
{
    [JsonPropertyName("title")]
    public required string Title { get; set; }
}
public sealed record PlayCollectionItemBody
{
    /// <summary>
    /// When both FileId and Relayed are null, this body serializes to an empty object.
    /// </summary>
    [JsonPropertyName("fileId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FileId { get; set; }

    [JsonPropertyName("relayed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DeviceResponse>? Relayed { get; set; }
}
/// <summary>
/// With Relayed null, this serializes to an empty object.
/// </summary>
public sealed record RefreshCollectionItemBody
{
    [JsonPropertyName("relayed"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DeviceResponse>? Relayed { get; set; }
}
public sealed record LinkDebridAccountBody
{
    [JsonPropertyName("token")]
    public required string Token { get; set; }
}
public sealed record PollRealDebridDeviceAuthBody
{
    [JsonPropertyName("deviceCode")]
    public required string DeviceCode { get; set; }
}
public sealed record PollTorBoxDeviceAuthBody
{
    /// <summary>
    /// This has the same shape as the Real-Debrid poll body, but record equality also compares
    /// type, so the two never compare equal.
    /// </summary>
    [JsonPropertyName("deviceCode")]
    public required string DeviceCode { get; set; }
}
public sealed record AddFavoriteBody
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; set; }

    /// <summary>
    /// The required modifier only forces a value to be set, so a TmdbId of 0 is still written.
    /// </summary>
    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; set; }
}
