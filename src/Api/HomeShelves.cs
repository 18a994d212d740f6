/*
 * Carries the two home-page rows, new releases and popular titles, as MediaItem lists.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>Home page shelves (movie/TV fanout in one round trip).</summary>
public sealed record class HomeShelves
{
    [JsonPropertyName("newReleases")]
    public required List<MediaItem> NewReleases { get; set; }

    [JsonPropertyName("popular")]
    public required List<MediaItem> Popular { get; set; }
}
