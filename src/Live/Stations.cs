/*
 * Turns a playlist's entries into stations and finds stations by what is typed. Build reads each
 * entry's name for its country prefix and quality tags, files entries whose cleaned name and
 * country agree under one station as its versions, in playlist order, and derives the station's
 * kind, group, number, search words and whether it is an event slot with nothing on. ParseQuery
 * splits typed text into words and a country; Search matches stations on their words or the
 * title showing now, and puts favourites, watched and chosen-country stations first.
 */
using System.Text.RegularExpressions;

namespace Gardanor.Live;

/// <summary>What a station mostly shows; the page lists kinds in this order.</summary>
public enum LiveKind { General, News, Sport, Events, Movies, Series, Kids, Music, Documentary }

public static partial class Stations
{
    /// <summary>What was typed: the words to find, and a country when one of the playlist's was named.</summary>
    public sealed record Query(IReadOnlyList<string> Words, string? Country)
    {
        public bool IsEmpty => Words.Count == 0 && Country is null;
    }

    // "UK: BBC One", "|UK| BBC One", "[UK] BBC One", "UK | BBC One", "UK - BBC One".
    [GeneratedRegex(@"^\s*[|\[(]?\s*([A-Za-z]{2})\s*[|\])]?\s*[:|\-]\s*|^\s*[|\[(]\s*([A-Za-z]{2})\s*[|\])]\s*")]
    private static partial Regex CountryPrefix();

    [GeneratedRegex(@"\b(uhd|fhd|hd|sd|4k|hevc|h\.?265|\d{3,4}p|\d{2,3} ?fps)\b", RegexOptions.IgnoreCase)]
    private static partial Regex QualityTag();

    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"^\s*(ppv|live events?|events?)\s*\d*\W*", RegexOptions.IgnoreCase)]
    private static partial Regex EventLabel();

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NotWord();

    /// <summary>
    /// Words in a group or name that tell a station's kind, checked in this order, group first:
    /// "Sports HD" in a "News" group is News.
    /// </summary>
    private static readonly (LiveKind Kind, Regex Words)[] KindWords =
    [
        (LiveKind.Events, new(@"\b(ppv|events?|live event)\b", RegexOptions.IgnoreCase)),
        (LiveKind.Sport, new(@"\b(sports?|football|soccer|nba|nfl|nhl|f1|racing|golf|tennis|espn|dazn|eurosport)", RegexOptions.IgnoreCase)),
        (LiveKind.News, new(@"\b(news|cnn|bloomberg|euronews|info)", RegexOptions.IgnoreCase)),
        (LiveKind.Movies, new(@"\b(movies?|cinema|films?|kino)", RegexOptions.IgnoreCase)),
        (LiveKind.Series, new(@"\b(series|tv shows?)", RegexOptions.IgnoreCase)),
        (LiveKind.Kids, new(@"\b(kids|children|cartoons?|junior|disney|nick)", RegexOptions.IgnoreCase)),
        (LiveKind.Music, new(@"\b(music|mtv|hits|radio)", RegexOptions.IgnoreCase)),
        (LiveKind.Documentary, new(@"\b(docu|documentar|discovery|history|nat ?geo|national geographic)", RegexOptions.IgnoreCase)),
    ];

    /// <summary>The stations of a playlist, in the order their first version appears.</summary>
    public static List<Station> Build(IEnumerable<PlaylistEntry> entries)
    {
        var stations = new List<Station>();
        var byKey = new Dictionary<string, Station>();
        foreach (var entry in entries)
        {
            var (name, country, qualities) = Read(entry);
            var key = (country ?? "") + ":" + (LivePlaylistParser.NormalizeChannelName(name) is { Length: > 0 } n ? n : entry.Id);
            var version = new StationVersion(entry, qualities);
            // Later entries of the same station only add a version; the station keeps its first
            // entry's name, group and number.
            if (byKey.TryGetValue(key, out var known)) { known.Versions.Add(version); continue; }

            var kind = KindOf(entry.Group) ?? KindOf(name) ?? LiveKind.General;
            var station = new Station
            {
                Key = key,
                Name = name,
                Country = country,
                Kind = kind,
                Group = entry.Group,
                Number = entry.Number,
                Versions = [version],
                Words = WordsOf(name, entry.Group, country),
                // An event slot between events carries only its label: "PPV 03", "EVENT 12 :".
                EmptyEvent = kind == LiveKind.Events && !EventLabel().Replace(name, "").Any(char.IsLetterOrDigit),
            };
            byKey[key] = station;
            stations.Add(station);
        }
        return stations;
    }

    /// <summary>An entry's name without country prefix and quality tags, its country, and its tags.</summary>
    private static (string Name, string? Country, List<string> Qualities) Read(PlaylistEntry entry)
    {
        var name = entry.Name;
        string? country = null;
        if (CountryPrefix().Match(name) is { Success: true } prefix)
        {
            country = (prefix.Groups[1].Success ? prefix.Groups[1] : prefix.Groups[2]).Value.ToUpperInvariant();
            name = name[prefix.Length..];
        }
        // The group ("UK | News") or the guide id ("bbc1.uk") tell the country when the name doesn't.
        country ??= entry.Group is { } group && CountryPrefix().Match(group) is { Success: true } g
            ? (g.Groups[1].Success ? g.Groups[1] : g.Groups[2]).Value.ToUpperInvariant()
            : null;
        country ??= entry.GuideId is { } id && LivePlaylistParser.GuideKey(id).Split('.') is { Length: > 1 } parts
            && parts[^1] is { Length: 2 } tld && tld.All(char.IsAsciiLetter) ? tld.ToUpperInvariant() : null;

        var qualities = QualityTag().Matches(name)
            .Select(m => m.Value.Replace(" ", "").ToUpperInvariant().Replace("FPS", "fps") is var t && t.EndsWith('P') ? t[..^1] + "p" : t)
            .Distinct()
            .ToList();
        var clean = string.Join(' ', QualityTag().Replace(Bracketed().Replace(name, " "), " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '-', '|', ':');
        return (clean.Length > 0 ? clean : entry.Name.Trim(), country, qualities);
    }

    private static LiveKind? KindOf(string? text) =>
        text is null ? null : KindWords.Where(k => k.Words.IsMatch(text)).Select(k => (LiveKind?)k.Kind).FirstOrDefault();

    /// <summary>The name's and group's words in lower case, the name run together ("bbcone"), and the country.</summary>
    private static List<string> WordsOf(string name, string? group, string? country) =>
        NotWord().Split($"{name} {group}".ToLowerInvariant())
            .Append(LivePlaylistParser.NormalizeChannelName(name))
            .Append(country?.ToLowerInvariant() ?? "")
            .Where(w => w.Length > 0)
            .Distinct()
            .ToList();

    /// <summary>
    /// Typed text as search words. A word that is one of the playlist's countries ("uk") narrows to
    /// that country instead of being looked for; only the first such word does.
    /// </summary>
    public static Query ParseQuery(string text, IReadOnlySet<string> countries)
    {
        var words = new List<string>();
        string? country = null;
        foreach (var word in NotWord().Split(text.ToLowerInvariant()).Where(w => w.Length > 0))
        {
            if (country is null && countries.Contains(word.ToUpperInvariant())) country = word.ToUpperInvariant();
            else words.Add(word);
        }
        return new Query(words, country);
    }

    /// <summary>
    /// The stations every word of the query finds, at the start of one of the station's words or in
    /// the title showing now. Stations found by their own words come before those found only by
    /// what they show; within each, favourites, then watched, then the chosen countries'.
    /// </summary>
    public static List<Station> Search(IEnumerable<Station> stations, Query query, IReadOnlySet<string> countries,
        Func<Station, bool> favorite, Func<Station, bool> watched, Func<Station, string?> nowTitle)
    {
        if (query.IsEmpty) return [];
        return stations
            .Where(s => query.Country is null || s.Country == query.Country)
            .Select(s =>
            {
                var byName = query.Words.All(w => s.Words.Any(x => x.StartsWith(w, StringComparison.Ordinal)));
                var title = byName ? null : nowTitle(s)?.ToLowerInvariant();
                var byTitle = title is not null && query.Words.All(w => title.Contains(w, StringComparison.Ordinal));
                return (station: s, byName, found: byName || byTitle);
            })
            .Where(p => p.found)
            // OrderBy is stable, so equal stations keep the playlist's order.
            .OrderBy(p => p.byName ? 0 : 1)
            .ThenBy(p => favorite(p.station) ? 0 : 1)
            .ThenBy(p => watched(p.station) ? 0 : 1)
            .ThenBy(p => countries.Count == 0 || (p.station.Country is { } c && countries.Contains(c)) ? 0 : 1)
            .Select(p => p.station)
            .ToList();
    }
}
