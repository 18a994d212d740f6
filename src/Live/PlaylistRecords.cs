/*
 * Immutable record types carry playlist channels, a parsed playlist with its guide address,
 * provider login details and one timed programme listing.
 */
using System;
using System.Collections.Generic;

namespace Gardanor.Live;

/// <summary>
/// XtreamId defaults to null, so entries created without it carry no provider id.
/// </summary>
public sealed record PlaylistEntry(
    string Id,
    string Name,
    string Group,
    int? Number,
    string Logo,
    string StreamUrl,
    string GuideId,
    string XtreamId = null);

/// <summary>
/// Record equality compares the Entries list by reference, not by its contents.
/// </summary>
public sealed record ParsedPlaylist(List<PlaylistEntry> Entries, string GuideUrl);

public sealed record XtreamLogin(string Server, string Username, string Password);

public sealed record LiveProgramme(DateTimeOffset Start, DateTimeOffset End, string Title, string Description);
