/*
 * Holds one video entry for a title as key, type and name strings taken straight from JSON.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record MediaVideo
{
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
