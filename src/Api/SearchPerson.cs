/*
 * A person found by search, with a role, a profile URL and known-for titles; every member is
 * required.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SearchPerson
{
    [JsonPropertyName("id")] public required int Id { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("role")] public required string Role { get; init; }
    [JsonPropertyName("profileUrl")] public required string ProfileUrl { get; init; }
    /// <summary>
    /// Known-for titles arrive as plain strings, not as hits.
    /// </summary>
    [JsonPropertyName("knownFor")] public required List<string> KnownFor { get; init; }
    [JsonPropertyName("match")] public required TextMatch Match { get; init; }
}
