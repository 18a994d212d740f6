/*
 * Wraps one page of catalogue results with its paging counters and the MediaItem records for one
 * category.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record MediaPage
{
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; init; }

    [JsonPropertyName("page")]
    public required int Page { get; init; }

    [JsonPropertyName("totalPages")]
    public required int TotalPages { get; init; }

    [JsonPropertyName("totalResults")]
    public required int TotalResults { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, not by its items.
    /// </summary>
    [JsonPropertyName("results")]
    public required List<MediaItem> Results { get; init; }
}
