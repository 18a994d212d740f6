/*
 * The whole response for one query, echoing the query text and splitting results into one top hit,
 * per-category hit lists and people.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record SearchResults
{
    [JsonPropertyName("query")] public required string Query { get; init; }
    /// <summary>
    /// Top is a single hit, kept apart from the lists below.
    /// </summary>
    [JsonPropertyName("top")] public required SearchHit Top { get; init; }
    [JsonPropertyName("movies")] public required List<SearchHit> Movies { get; init; }
    [JsonPropertyName("shows")] public required List<SearchHit> Shows { get; init; }
    [JsonPropertyName("animes")] public required List<SearchHit> Animes { get; init; }
    [JsonPropertyName("people")] public required List<SearchPerson> People { get; init; }
}
