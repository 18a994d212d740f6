/*
 * Carries two optional add-on hints, and each is left out of written JSON when null. A hints
 * object with neither value set therefore serializes as an empty object.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Optional add-on resolver hints preserved only on raw-candidate Backend ingress:
/// Stremio's opaque <c>bingeGroup</c> (episode-chaining hint) and
/// <c>filename</c>, a torrent file hint that may select a different stream
/// member. Normalized callers send neither field and this object stays absent.
/// </summary>
public sealed record RawStreamBehaviorHints
{
    /// <summary>
    /// Passed through as an opaque value; nothing here reads or checks its content.
    /// </summary>
    [JsonPropertyName("bingeGroup")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BingeGroup { get; set; }

    [JsonPropertyName("filename")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Filename { get; set; }
}
