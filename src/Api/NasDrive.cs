/*
 * Records a storage drive's connection details, two capability flags and optional media folders,
 * immutable after construction and compared by value.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// A NAS drive the user has configured.
/// </summary>
public sealed record NasDrive
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("brand")]
    public required NasBrand Brand { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>Where the drive lives.</summary>
    [JsonPropertyName("address")]
    public required string Address { get; init; }

    [JsonPropertyName("username")]
    public required string Username { get; init; }

    /// <summary>
    /// Both flags are required members; JSON missing either reads as false.
    /// </summary>
    [JsonPropertyName("canSave")]
    public required bool CanSave { get; init; }

    /// <summary>
    /// The two folder properties below are optional, unlike those above. A missing key reads as
    /// null, and a null value is left out of written JSON entirely.
    /// </summary>
    [JsonPropertyName("playsInBrowser")]
    public required bool PlaysInBrowser { get; init; }

    /// <summary>Subfolder on the drive holding movies, if the user set one.</summary>
    [JsonPropertyName("moviesFolder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MoviesFolder { get; init; }

    /// <summary>Subfolder holding TV shows, if the user set one.</summary>
    [JsonPropertyName("showsFolder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShowsFolder { get; init; }
}
