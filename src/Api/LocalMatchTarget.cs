/*
 * JSON record that names a movie or episode by category and TMDB id, optionally narrowed to a
 * season and episode.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record LocalMatchTarget
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; set; }

    [JsonPropertyName("tmdbId")]
    public required int TmdbId { get; set; }

    /// <summary>
    /// A null season or episode is left out of the written JSON rather than sent as null.
    /// </summary>
    [JsonPropertyName("season")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Season { get; set; }

    [JsonPropertyName("episode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Episode { get; set; }
}
