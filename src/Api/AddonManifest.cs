/*
 * Defines the trimmed add-on manifest and the catalog entries it returns, as JSON records. A
 * manifest lists content types, id prefixes, raw resource entries and catalogs; each catalog pairs
 * a type with an id and may name extra entries, and AddonMeta stands alone as one catalog result
 * with an id plus an optional name and release info.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// One catalog entry inside a manifest.
/// </summary>
public sealed record AddonManifestCatalogItem
{
    /// <summary>Required logical type bucket (<c>movie</c>, <c>series</c>, …).</summary>
    [JsonPropertyName("type")]
    public required string Type { get; set; }

    /// <summary>Required catalog id the addon serves as a category.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    /// <summary>
    /// Null when the catalog declares no extras; an empty list would still be written as [].
    /// </summary>
    [JsonPropertyName("extra")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AddonManifestCatalogItemExtraItem>? Extra { get; set; }
}

public sealed record AddonManifestCatalogItemExtraItem
{
    /// <summary>
    /// Required, so reading an extra entry without "name" fails.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; set; }
}

/// <summary>
/// Addon manifest envelope, trimmed to the fields used here.
/// All fields are optional and left off the wire when null.
/// </summary>
public sealed record AddonManifest
{
    [JsonPropertyName("types")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Types { get; set; }

    [JsonPropertyName("idPrefixes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? IdPrefixes { get; set; }

    /// <summary>
    /// Kept as raw JsonElement values so that entries of any shape survive reading; callers inspect
    /// each element's kind themselves.
    /// </summary>
    [JsonPropertyName("resources")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<JsonElement>? Resources { get; set; }

    [JsonPropertyName("catalogs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AddonManifestCatalogItem>? Catalogs { get; set; }
}

/// <summary>
/// Single addon meta element. <c>id</c> is the only required field.
/// </summary>
public sealed record AddonMeta
{
    /// <summary>
    /// Required addon-scoped identifier.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; set; }

    /// <summary>
    /// Stored as a plain string; no parsing happens here.
    /// </summary>
    [JsonPropertyName("releaseInfo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReleaseInfo { get; set; }
}
