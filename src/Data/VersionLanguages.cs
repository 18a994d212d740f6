/*
 * Builds the language summary for one stream version: audio codes from its tracks when there are
 * any, otherwise from its listed languages, with subtitles only when tracks exist. The viewer's
 * preferred code is moved to the front of each list. Name and List then turn codes into readable
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using Gardanor.Api;
using static Gardanor.Player.SubtitlesModel;

namespace Gardanor.Data;

/// <summary>
/// The languages a version carries, shaped for the chip that shows them: one shape,
/// holding the whole list and its true count.
/// </summary>
public sealed record VersionLanguages(
    bool Known,
    IReadOnlyList<string> Audio,
    IReadOnlyList<string>? Subtitles)
{
    public const int ChipCodes = 2;

    public static VersionLanguages? Of(StreamSource source, string? preferred)
    {
        // True only when track info exists and has at least one audio entry; a null Tracks gives
        // false.
        var hasTracks = source.Tracks?.Audio.Count > 0;
        var audio = PreferredFirst(hasTracks ? source.Tracks!.Audio : source.Languages ?? [], preferred);
        // A version with no known audio gets no chip at all.
        if (audio.Count is 0)
        {
            return null;
        }
        // Without known tracks the subtitles are unknown.
        IReadOnlyList<string>? subtitles = hasTracks && source.Tracks!.Subtitles is { Count: > 0 } tracks
            ? PreferredFirst(tracks, preferred)
            : null;
        // Known records whether the audio came from real tracks rather than the listed languages.
        return new VersionLanguages(hasTracks, audio, subtitles);
    }

    // The language the viewer asked for first, so the chip leads with what it shows.
    private static List<string> PreferredFirst(IReadOnlyList<string> codes, string? preferred) =>
        preferred is null || !codes.Contains(preferred)
            ? codes.ToList()
            : [preferred, .. codes.Where(code => code != preferred)];

    public static string Name(string code) => LanguageName(code);

    /// <summary>
    /// Names at most max codes and counts the rest: five codes with the default max of 3 give three
    /// names and " and 2 more".
    /// </summary>
    public static string List(IReadOnlyList<string> codes, int max = 3) =>
        string.Join(", ", codes.Take(max).Select(Name))
        + (codes.Count > max ? $" and {codes.Count - max} more" : "");
}
