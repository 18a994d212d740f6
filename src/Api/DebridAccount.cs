/*
 * Records one linked download-service account. All four members are required when built, and
 * LinkedAt stays a raw string.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// A debrid account the user has linked with Gardanor.
/// </summary>
public sealed record DebridAccount
{
    [JsonPropertyName("service")]
    public required DebridService Service { get; init; }

    /// <summary>
    /// Label is a plain string. Nothing here makes it unique among accounts on the same Service.
    /// </summary>
    [JsonPropertyName("label")]
    public required string Label { get; init; }

    /// <summary>
    /// How the account came to be linked.
    /// </summary>
    [JsonPropertyName("origin")]
    public required DebridAccountOrigin Origin { get; init; }

    /// <summary>ISO-8601 timestamp when this account was linked.</summary>
    [JsonPropertyName("linkedAt")]
    public required string LinkedAt { get; init; }
}
