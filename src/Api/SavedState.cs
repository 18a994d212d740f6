/*
 * Saved favourite flag plus watch-later entries, read and written as JSON under camelCase names.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SavedState
{
    [JsonPropertyName("favorite")] public required bool Favorite { get; init; }
    [JsonPropertyName("watchLater")] public required List<SavedStateWatchLaterItem> WatchLater { get; init; }
}
