/*
 * Health reply; System.Text.Json throws if either ok or version is missing.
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
