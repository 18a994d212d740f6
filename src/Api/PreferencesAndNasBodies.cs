/*
 * Defines the JSON request bodies the client sends, each a record whose properties map to fixed
 * camelCase keys through JsonPropertyName. Optional members are nullable and marked to be dropped
 * when null, so a serialized body holds only the fields the caller set. Required members must be
 * set in the object initializer and are always written, even when empty. Callers build a record
 * and serialize it, for example through the System.Net.Http.Json helpers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// Every member is optional, so an instance with nothing set serializes as an empty object {}.
/// </summary>
public sealed record UpdatePreferencesBody
{
    [JsonPropertyName("maxResolution")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Resolution? MaxResolution { get; set; }
    [JsonPropertyName("serviceOrder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DebridService>? ServiceOrder { get; set; }
    [JsonPropertyName("audioLanguage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AudioLanguage { get; set; }
    [JsonPropertyName("subtitleLanguage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SubtitleLanguage { get; set; }
    [JsonPropertyName("audioLanguages")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? AudioLanguages { get; set; }
    [JsonPropertyName("subtitleLanguages")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? SubtitleLanguages { get; set; }
    [JsonPropertyName("sourcesAddonUrl")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourcesAddonUrl { get; set; }
    [JsonPropertyName("aiMatching")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AiMatching { get; set; }
}

/// <summary>
/// Address, Username and Password are always written, while Brand and Code appear only when
/// non-null.
/// </summary>
public sealed record AddNasDriveBody
{
    [JsonPropertyName("brand")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NasBrand? Brand { get; set; }
    [JsonPropertyName("address")]
    public required string Address { get; set; }
    [JsonPropertyName("username")]
    public required string Username { get; set; }
    [JsonPropertyName("password")]
    public required string Password { get; set; }
    [JsonPropertyName("code")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Code { get; set; }
}

/// <summary>
/// Setting only MoviesFolder sends {"moviesFolder": ...} with no showsFolder key.
/// </summary>
public sealed record UpdateNasDriveBody
{
    [JsonPropertyName("moviesFolder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MoviesFolder { get; set; }
    [JsonPropertyName("showsFolder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ShowsFolder { get; set; }
}

public sealed record SaveToNasBody
{
    [JsonPropertyName("url")]
    public required string Url { get; set; }
    [JsonPropertyName("title")]
    public required string Title { get; set; }
    [JsonPropertyName("category")]
    public required MediaCategory Category { get; set; }
    [JsonPropertyName("season")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Season { get; set; }
    [JsonPropertyName("episode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Episode { get; set; }
    [JsonPropertyName("folder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Folder { get; set; }
    [JsonPropertyName("filename")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Filename { get; set; }
}

public sealed record AddNasFolderBody
{
    [JsonPropertyName("path")]
    public required string Path { get; set; }
}

/// <summary>
/// Both strings are required, so this body always has exactly these two keys.
/// </summary>
public sealed record SetTitlePickBody
{
    [JsonPropertyName("infoHash")]
    public required string InfoHash { get; set; }
    [JsonPropertyName("releaseTitle")]
    public required string ReleaseTitle { get; set; }
}

public sealed record StartCheckoutBody
{
    [JsonPropertyName("returnUrl")]
    public required string ReturnUrl { get; set; }
}
