/*
 * Wire shapes that the client calls send or read but that had no record of their own: the device
 * flows, account and billing answers, continue-watching and live-playlist bodies, this PC's folders
 * and streams, add-on streams and subtitles, the collection's remote files, season episodes and the
 * adult home. Each carries only the members its callers use, under the server's JSON names.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>A linked service's plan, for the notice that it has ended or is about to.</summary>
public sealed record DebridPlan
{
    [JsonPropertyName("service")]
    public required DebridService Service { get; init; }

    [JsonPropertyName("active")]
    public required bool Active { get; init; }

    /// <summary>ISO 8601, or null when the plan has no end date.</summary>
    [JsonPropertyName("endsAt")]
    public required string EndsAt { get; init; }
    /// <summary>Where the plan is renewed or a new one picked.</summary>
    [JsonPropertyName("renewUrl")]
    public required string RenewUrl { get; init; }
}

/// <summary>One poll of a service's device flow; anything but linked keeps the caller polling.</summary>
public sealed record DeviceAuthPoll
{
    [JsonPropertyName("status")]
    public required DeviceAuthPollStatus Status { get; init; }
}

/// <summary>
/// An HTTP call the backend asks the client to make from its own address (a service trusts the
/// user's IP), answered with a <see cref="DeviceResponse"/> of the same id.
/// </summary>
public sealed record DeviceRequest
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("method")]
    public required DeviceRequestMethod Method { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    /// <summary>A JSON object of header names and values, or absent.</summary>
    [JsonPropertyName("headers")]
    public JsonElement Headers { get; init; }

    [JsonPropertyName("body")]
    public string? Body { get; init; }
}

/// <summary>What the client got for a <see cref="DeviceRequest"/>; status 0 when no reply came.</summary>
public sealed record DeviceResponse
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("status")]
    public required int Status { get; init; }

    [JsonPropertyName("body")]
    public required string Body { get; init; }
}

/// <summary>The source add-on the backend recommends.</summary>
public sealed record RecommendedSource
{
    [JsonPropertyName("url")]
    public required string Url { get; init; }
}

/// <summary>A page the caller opens (checkout, billing portal). Nothing here reads it, so it names no members.</summary>
public sealed record RedirectUrl;

/// <summary>The rows removed from each table when the account was deleted.</summary>
public sealed record DeleteMeResponse
{
    [JsonPropertyName("deleted")]
    public required Dictionary<string, int> Deleted { get; init; }
}

/// <summary>A linked service's stored credential. Nothing here reads it, so it names no members.</summary>
public sealed record DeviceToken;

public sealed record HideContinueItemBody
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; init; }
}

/// <summary>Name and guide link are left out when null; Checked is what the client read.</summary>
public sealed record AddLivePlaylistBody
{
    [JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("source")]
    public required LivePlaylistSource Source { get; init; }

    [JsonPropertyName("guideUrl"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GuideUrl { get; init; }

    [JsonPropertyName("checked")]
    public required LiveChecked Checked { get; init; }
}

public sealed record UpdateLivePlaylistBody
{
    [JsonPropertyName("checked"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LiveChecked? Checked { get; init; }
}

public sealed record SetLiveFavoriteBody
{
    [JsonPropertyName("favorite")]
    public required bool Favorite { get; init; }
}

/// <summary>
/// Where a playlist's channels come from. Kind is "xtream" (server and login), "m3u" (a link) or
/// "file" (the playlist's content); the members of the other kinds stay null.
/// </summary>
public sealed record LivePlaylistSource
{
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("url"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; init; }

    [JsonPropertyName("content"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Content { get; init; }

    [JsonPropertyName("server"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Server { get; init; }

    [JsonPropertyName("username"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Username { get; init; }

    [JsonPropertyName("password"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Password { get; init; }
}

/// <summary>
/// A folder whose video files are matched to titles: one on this PC, or one on a NAS drive (Nas
/// set). Its files have the collection's file shape.
/// </summary>
public sealed record LocalFolder
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>The folder's path on this PC; for a drive folder, its path on the drive.</summary>
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("files")]
    public List<CollectionFile>? Files { get; init; }

    [JsonPropertyName("nas")]
    public LocalFolderNas? Nas { get; init; }
}

/// <summary>The drive a folder lives on, and the folder's path there.</summary>
public sealed record LocalFolderNas
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("path")]
    public required string Path { get; init; }
}

/// <summary>A link the player opens for one of your files.</summary>
public sealed record LocalFileStream
{
    [JsonPropertyName("url")]
    public required string Url { get; init; }
}

public sealed record AddLocalFolderBody
{
    [JsonPropertyName("deviceId")]
    public required string DeviceId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("files")]
    public required List<ScannedFile> Files { get; init; }
}

/// <summary>The folder's video files as they are on disk now, sent for matching.</summary>
public sealed record ScanLocalFolderBody
{
    [JsonPropertyName("files")]
    public required List<ScannedFile> Files { get; init; }
}

/// <summary>One video file found on disk: its path inside the folder and its size.</summary>
public sealed record ScannedFile
{
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    [JsonPropertyName("size")]
    public required long Size { get; init; }
}

/// <summary>A file of an added link as the service holds it. Nothing here reads it, so it names no members.</summary>
public sealed record RemoteFile;

/// <summary>What the client saw of an added link at its service. Nothing here sends it, so it names no members.</summary>
public sealed record RemoteReport;

/// <summary>
/// One stream an add-on listed, Stremio's shape, cut to what ranking reads. Nulls are left out.
/// </summary>
public sealed record RawStream
{
    [JsonPropertyName("name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    [JsonPropertyName("description"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; init; }

    [JsonPropertyName("infoHash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InfoHash { get; init; }

    [JsonPropertyName("fileIdx"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FileIdx { get; init; }

    [JsonPropertyName("url"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; init; }

    [JsonPropertyName("behaviorHints"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RawStreamBehaviorHints? BehaviorHints { get; init; }
}

/// <summary>One subtitle an add-on listed, Stremio's shape.</summary>
public sealed record RawSubtitle
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    [JsonPropertyName("lang")]
    public required string Lang { get; init; }
}

/// <summary>One episode of a season. Air dates are yyyy-MM-dd, so they order as strings.</summary>
public sealed record Episode
{
    [JsonPropertyName("episodeNumber")]
    public required int EpisodeNumber { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("airDate")]
    public required string AirDate { get; init; }

    [JsonPropertyName("stillUrl")]
    public required string StillUrl { get; init; }

    [JsonPropertyName("runtimeMinutes")]
    public required int? RuntimeMinutes { get; init; }
}

/// <summary>Everything the adult home screen needs in one round trip.</summary>
public sealed record AdultHome
{
    [JsonPropertyName("scenes")]
    public required List<AdultScene> Scenes { get; init; }

    [JsonPropertyName("performers")]
    public required List<AdultPerformer> Performers { get; init; }

    [JsonPropertyName("studios")]
    public required List<AdultStudio> Studios { get; init; }
}
