/*
 * Describes a live station as catalogue data plus a list of playable versions. The station's logo
 * and channel ids are computed from that list, in list order, each time they are read.
 */
using System.Text.RegularExpressions;

namespace Gardanor.Live;

/// <summary>
/// One playable version of a station: the playlist entry to play and the quality tags
/// that tell it apart from the station's other versions.
/// </summary>
public sealed record StationVersion(PlaylistEntry Entry, IReadOnlyList<string> Qualities)
{
    /// <summary>
    /// Tags are joined with single spaces, so ["HD", "50fps"] gives "HD 50fps". An empty tag list
    /// gives "Standard".
    /// </summary>
    public string Label => Qualities.Count > 0 ? string.Join(' ', Qualities) : "Standard";
}

public sealed class Station
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string? Country { get; init; }
    public LiveKind Kind { get; init; }
    public string? Group { get; init; }
    public int? Number { get; init; }

    /// <summary>The station's playable versions.</summary>
    public required List<StationVersion> Versions { get; init; }

    /// <summary>Words the station can be found by in search.</summary>
    public required IReadOnlyList<string> Words { get; init; }

    public bool EmptyEvent { get; init; }

    /// <summary>
    /// Returns the logo of the earliest version that has one. It returns null when Versions is
    /// empty or no entry has a logo.
    /// </summary>
    public string? Logo => Versions.Select(v => v.Entry.Logo).FirstOrDefault(l => l is not null);
    /// <summary>
    /// This is re-evaluated on every enumeration, and repeated ids are kept.
    /// </summary>
    public IEnumerable<string> ChannelIds => Versions.Select(v => v.Entry.Id);
}
