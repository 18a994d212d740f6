/*
 * Tracks one queued download to a drive: the drive, the title, where it lands, its status and
 * progress, and its creation time as text.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record NasDownload
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("driveId")]
    public required string DriveId { get; init; }

    [JsonPropertyName("driveName")]
    public required string DriveName { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }

    [JsonPropertyName("destination")]
    public required string Destination { get; init; }

    [JsonPropertyName("status")]
    public required NasDownloadStatus Status { get; init; }

    /// <summary>
    /// This is nullable: null, or a key left out, reads as null.
    /// </summary>
    [JsonPropertyName("progress")]
    public required double? Progress { get; init; }

    [JsonPropertyName("createdAt")]
    public required string CreatedAt { get; init; }
}
