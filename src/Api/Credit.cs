/*
 * Holds one credit line: a role string and the names under it. Both members are required when
 * built.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// A crew or cast line as the API serializes it: a role and the names
/// credited in it.
/// </summary>
public sealed record Credit
{
    [JsonPropertyName("role")]
    public required string Role { get; init; }

    [JsonPropertyName("names")]
    public required List<string> Names { get; init; }
}
