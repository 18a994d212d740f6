using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// One subdirectory inside a NAS mount — a movie saga or a TV series.
/// </summary>
public sealed record NasFolder
{
    /// <summary>Folder name (saga title, series name, or file stem for loose files).</summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>Full absolute path — the unique identifier the app sends back to play.</summary>
    [JsonPropertyName("path")]
    public required string Path { get; set; }
}
