/*
 * Defines the JSON shapes for the age-restricted section's settings, settings updates, stream
 * sources, paged scene listings and scene details. Transport.Json reads every key as optional, so
 * a payload that lacks one leaves that member at its default.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

public sealed record AdultSettings
{
    /// <summary>
    /// This key is optional in both directions: if it is missing from incoming JSON the value stays
    /// null, and a null value is left out when the record is written.
    /// </summary>
    [JsonPropertyName("available")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Available { get; set; }
    [JsonPropertyName("enabled")] public required bool Enabled { get; set; }
    [JsonPropertyName("enabledAt")] public required string EnabledAt { get; set; }
    [JsonPropertyName("sourceUrl")] public required string SourceUrl { get; set; }
}

/// <summary>
/// A null field is left out of the written JSON, so the body carries only the fields that were set.
/// With both fields null, the record serializes as an empty object.
/// </summary>
public sealed record AdultSettingsUpdate
{
    [JsonPropertyName("enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; set; }
    [JsonPropertyName("sourceUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceUrl { get; set; }
}

public sealed record AdultSources
{
    [JsonPropertyName("status")] public required AdultSourcesStatus Status { get; set; }
    [JsonPropertyName("fetch")] public required List<string> Fetch { get; set; }
    [JsonPropertyName("sources")] public required List<StreamSource> Sources { get; set; }
}

/// <summary>
/// Page and TotalPages are stored exactly as received, and nothing here checks that Page falls
/// within TotalPages.
/// </summary>
public sealed record AdultScenePage
{
    [JsonPropertyName("page")] public required int Page { get; set; }
    [JsonPropertyName("totalPages")] public required int TotalPages { get; set; }
    [JsonPropertyName("results")] public required List<AdultScene> Results { get; set; }
}

public sealed record AdultSceneDetailStudio
{
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("name")] public required string Name { get; set; }
}

public sealed record AdultSceneDetail
{
    [JsonPropertyName("id")] public required string Id { get; set; }
    [JsonPropertyName("kind")] public required AdultSceneDetailKind Kind { get; set; }
    [JsonPropertyName("title")] public required string Title { get; set; }
    [JsonPropertyName("date")] public required string Date { get; set; }
    /// <summary>
    /// May be null, whether the payload sends null or leaves the key out.
    /// </summary>
    [JsonPropertyName("durationSeconds")] public required int? DurationSeconds { get; set; }
    [JsonPropertyName("studio")] public required AdultSceneDetailStudio Studio { get; set; }
    [JsonPropertyName("performers")] public required List<string> Performers { get; set; }
    [JsonPropertyName("imageUrl")] public required string? ImageUrl { get; set; }
    [JsonPropertyName("description")] public required string? Description { get; set; }
    [JsonPropertyName("posterUrl")] public required string? PosterUrl { get; set; }
    [JsonPropertyName("trailerUrl")] public required string? TrailerUrl { get; set; }
    [JsonPropertyName("tags")] public required List<string> Tags { get; set; }
    [JsonPropertyName("cast")] public required List<AdultPerformer> Cast { get; set; }
    [JsonPropertyName("studioLogoUrl")] public required string? StudioLogoUrl { get; set; }
}
