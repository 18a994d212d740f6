/*
 * Health reply; Transport.Json reads keys as optional, so a missing ok or version reads as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record HealthResponse
{
    [JsonPropertyName("ok")]
    public required string Ok { get; set; }

    [JsonPropertyName("version")]
    public required string Version { get; set; }
}
