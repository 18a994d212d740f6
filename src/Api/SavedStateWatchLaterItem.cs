/*
 * One watch-later entry: a string id, plus season and episode keys that may hold null.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SavedStateWatchLaterItem
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("season")] public required int? Season { get; init; }
    [JsonPropertyName("episode")] public required int? Episode { get; init; }
}
