/*
 * Records mapped to the service's JSON, with each property bound to a fixed field name through
 * JsonPropertyName. Every property except AudioCodecs is required, so code that builds these
 * records must set them all, while Transport.Json reads a payload's missing fields as defaults. As
 * records, they compare by value.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

// Browse
public sealed record BrowsePage
{
    [JsonPropertyName("page")] public required int Page { get; init; }
    [JsonPropertyName("totalPages")] public required int TotalPages { get; init; }
    [JsonPropertyName("totalResults")] public required int TotalResults { get; init; }
    [JsonPropertyName("genres")] public required List<Genre> Genres { get; init; }
    [JsonPropertyName("results")] public required List<MediaItem> Results { get; init; }
}

// Clients
public sealed record ClientRelease
{
    [JsonPropertyName("platform")] public required ClientPlatform Platform { get; init; }
    /// <summary>
    /// Both versions are kept as plain strings, so ordering them against a running client's version
    /// is left to the caller.
    /// </summary>
    [JsonPropertyName("latestVersion")] public required string LatestVersion { get; init; }
    [JsonPropertyName("minVersion")] public required string MinVersion { get; init; }
    [JsonPropertyName("downloadUrl")] public required string DownloadUrl { get; init; }
}

// Collections
public sealed record CollectionFiles
{
    [JsonPropertyName("item")] public required CollectionItem Item { get; init; }
    [JsonPropertyName("files")] public required List<RemoteFile> Files { get; init; }
}

public sealed record CollectionFile
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("fileId")] public required int FileId { get; init; }
    [JsonPropertyName("path")] public required string Path { get; init; }
    /// <summary>
    /// A long holds sizes above the int limit of about 2 GiB without overflow.
    /// </summary>
    [JsonPropertyName("size")] public required long Size { get; init; }
    [JsonPropertyName("match")] public required LocalMatch Match { get; init; }
}

// Adult
public sealed record AdultStudioPage
{
    [JsonPropertyName("page")] public required int Page { get; init; }
    [JsonPropertyName("totalPages")] public required int TotalPages { get; init; }
    [JsonPropertyName("results")] public required List<AdultStudio> Results { get; init; }
}

public sealed record AdultStudio
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("logoUrl")] public required string LogoUrl { get; init; }
}

public sealed record AdultSourcesBody
{
    [JsonPropertyName("fetched")] public required List<AddonAnswer> Fetched { get; init; }
    /// <summary>
    /// With WhenWritingNull, a null list is omitted when writing rather than written as null. When
    /// reading, a missing field leaves the property null, as it is not required.
    /// </summary>
    [JsonPropertyName("audioCodecs")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AudioCodec>? AudioCodecs { get; init; }
}
