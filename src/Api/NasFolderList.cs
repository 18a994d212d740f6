using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// A drill-down listing of subdirectories inside one NAS mount —
/// <c>GET /v1/nas/{id}/folders</c>. Folder colors live client-side, so this
/// carries no styling.
/// </summary>
public sealed record NasFolderList
{
    /// <summary>Media root directory searched (mount + its media subfolders).</summary>
    [JsonPropertyName("path")]
    public required string Path { get; set; }

    /// <summary>Matching subfolders.</summary>
    [JsonPropertyName("folders")]
    public required List<NasFolder> Folders { get; set; }
}
