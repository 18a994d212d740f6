/*
 * Holds the user's saved media: watch-later, favorites and tonight's picks, plus a count. Every
 * list may arrive empty. Unseen comes from the backend and is not
 * recomputed here, so it can drift from Favorites after local edits.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>User-saved media: watch-later queue + favorites.</summary>
public sealed record class Library
{
    [JsonPropertyName("watchLater")]
    public required List<WatchLaterItem> WatchLater { get; set; }

    [JsonPropertyName("favorites")]
    public required List<FavoriteItem> Favorites { get; set; }

    /// <summary>
    /// Tonight's picks are a separate list of TonightItem, not a filtered view of the other two.
    /// </summary>
    [JsonPropertyName("tonight")]
    public required List<TonightItem> Tonight { get; set; }

    /// <summary>
    /// Number of favorites that are `new` or in their `grace` window — the same
    /// surface the "New for You" row renders.
    /// </summary>
    [JsonPropertyName("unseen")]
    public required int Unseen { get; set; }
}
