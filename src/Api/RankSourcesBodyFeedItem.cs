/*
 * One feed's entry in a ranking request: its name, an ok flag and its scraped streams, all
 * required.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record RankSourcesBodyFeedItem
{
    [JsonPropertyName("feed")]
    public required string Feed { get; init; }

    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    [JsonPropertyName("streams")]
    public required List<RawStream> Streams { get; init; }
}
