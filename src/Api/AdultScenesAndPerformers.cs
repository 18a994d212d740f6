/*
 * Defines the JSON shapes for the adult section: service status, scene details with their studio,
 * paged performer lists, and a viewer's saved scenes. Saved scenes are read back in three lists
 * and written one scene at a time as an update. Every reply type marks its members required, but
 * Transport.Json reads each key as optional, so a reply that lacks one leaves that member at its
 * default. AdultScene is shared by the saved-scene types, so changing it
 * changes both the read and the write payloads.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardanor.Api;

// ---------------------------------------------------------------
// STATUS
// ---------------------------------------------------------------

public sealed record AdultStatus
{
    [JsonPropertyName("id")]
    public required string ID { get; set; }

    /// <summary>
    /// The wire key is "name", not "siteName"; renaming this property leaves the JSON unchanged,
    /// while editing the attribute breaks the mapping.
    /// </summary>
    [JsonPropertyName("name")]
    public required string SiteName { get; set; }

    [JsonPropertyName("configured")]
    public required bool IsConfigured { get; set; }
}

// ---------------------------------------------------------------
// DETAILS
// ---------------------------------------------------------------

public sealed record AdultSceneStudio
{
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    [JsonPropertyName("name")]
    public required string Name { get; set; }
}

/// <summary>
/// Records compare by value, but Performers is a List, which compares by reference, so two scenes
/// read from separate replies are not equal even when their contents match.
/// </summary>
public sealed record AdultScene
{
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    [JsonPropertyName("kind")]
    public required AdultSceneKind Kind { get; set; }

    [JsonPropertyName("title")]
    public required string Title { get; set; }

    /// <summary>
    /// Date stays the raw string from the reply; nothing here parses or checks its format.
    /// </summary>
    [JsonPropertyName("date")]
    public required string Date { get; set; }

    /// <summary>
    /// May be null, whether the reply sends null or leaves the key out.
    /// </summary>
    [JsonPropertyName("durationSeconds")]
    public required int? DurationSeconds { get; set; }

    [JsonPropertyName("studio")]
    public required AdultSceneStudio Studio { get; set; }

    [JsonPropertyName("performers")]
    public required List<string> Performers { get; set; }

    [JsonPropertyName("imageUrl")]
    public required string ImageUrl { get; set; }
}

// ---------------------------------------------------------------
// PERFORMER
// ---------------------------------------------------------------

public sealed record AdultPerformer
{
    [JsonPropertyName("id")]
    public required string ID { get; set; }

    [JsonPropertyName("name")]
    public required string FullName { get; set; }

    [JsonPropertyName("birthdate")]
    public required string? Birthday { get; set; }

    [JsonPropertyName("gender")]
    public required string? Gender { get; set; }

    /// <summary>
    /// Race is read from the "ethnicity" key and HomeCountry from "country", so match the JSON by
    /// key rather than by property name.
    /// </summary>
    [JsonPropertyName("ethnicity")]
    public required string? Race { get; set; }

    [JsonPropertyName("country")]
    public required string? HomeCountry { get; set; }

    [JsonPropertyName("imageUrl")]
    public required string ImageURL { get; set; }
}

/// <summary>
/// Page and TotalPages are taken as sent; nothing here checks that Page lies within TotalPages or
/// that Results is non-empty.
/// </summary>
public sealed record AdultPerformerPage
{
    [JsonPropertyName("page")]
    public required int Page { get; set; }

    [JsonPropertyName("totalPages")]
    public required int TotalPages { get; set; }

    [JsonPropertyName("results")]
    public required List<AdultPerformer> Results { get; set; }
}

// ---------------------------------------------------------------
// PUT
// ---------------------------------------------------------------

public sealed record AdultSavedUpdate
{
    /// <summary>
    /// Each optional field below is left out of the JSON when null. With PositionSeconds = 300 and
    /// both flags null, only scene and positionSeconds are sent. A flag set to false is still
    /// written.
    /// </summary>
    [JsonPropertyName("scene")]
    public required AdultScene Scene { get; set; }

    [JsonPropertyName("favorite")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Favorite { get; set; }

    [JsonPropertyName("watchLater")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? WatchLater { get; set; }

    [JsonPropertyName("positionSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PositionSeconds { get; set; }

    [JsonPropertyName("durationSeconds")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DurationSeconds { get; set; }
}

// ---------------------------------------------------------------
// GET
// ---------------------------------------------------------------

public sealed record AdultSavedScene
{
    [JsonPropertyName("scene")]
    public required AdultScene Scene { get; set; }

    /// <summary>
    /// Unlike the update, these flags are plain bools, so a reply that leaves one out reads as
    /// false.
    /// </summary>
    [JsonPropertyName("favorite")]
    public required bool Favorite { get; set; }

    [JsonPropertyName("watchLater")]
    public required bool WatchLater { get; set; }

    [JsonPropertyName("positionSeconds")]
    public required int? PositionSeconds { get; set; }

    [JsonPropertyName("durationSeconds")]
    public required int? DurationSeconds { get; set; }

    /// <summary>
    /// WatchedAt stays a string, so sorting by time or date maths needs parsing first.
    /// </summary>
    [JsonPropertyName("watchedAt")]
    public required string WatchedAt { get; set; }
}

/// <summary>
/// Each list is required but may be empty: an empty JSON array yields a list with zero entries, not
/// null.
/// </summary>
public sealed record AdultSaved
{
    [JsonPropertyName("continueWatching")]
    public required List<AdultSavedScene> ContinueWatching { get; set; }

    [JsonPropertyName("favorites")]
    public required List<AdultSavedScene> Favorites { get; set; }

    [JsonPropertyName("watchLater")]
    public required List<AdultSavedScene> WatchLater { get; set; }
}
