/*
 * An immutable set of search filter choices, plus the short text the filter buttons and result
 * count display. Properties are set once through init, so each change makes a copy with `with`, as
 * WithType does. Any compares every property against an unfiltered listing. The static label
 * methods turn enum values and year ranges into button text. YearLabel and Decades take an
 * optional year in place of the clock, and the ranges Decades builds are read back by YearLabel as
 * decade names.
 */
using Gardanor.Api;

namespace Gardanor.Screens;

/// <summary>
/// What the user narrowed the search to.
/// </summary>
public sealed record SearchFilters
{
    /// <summary>Where the release-year range begins.</summary>
    public const int FirstYear = 1920;

    /// <summary>Movies, series, anime or all.</summary>
    public BrowseType Type { get; init; }

    /// <summary>
    /// Null leaves the range open at its start; YearLabel then reads "Until …".
    /// </summary>
    public int? YearFrom { get; init; }

    public int? YearTo { get; init; }

    /// <summary>
    /// Starts as an empty array, so Any and GenresLabel can call Count and Contains without a null
    /// check.
    /// </summary>
    public IReadOnlyList<Genre> Genres { get; init; } = Array.Empty<Genre>();

    /// <summary>The audience ratings on offer: 6, 7 or 8 out of 10.</summary>
    public int? MinRating { get; init; }

    /// <summary>A length only belongs to movies.</summary>
    public BrowseLength? Length { get; init; }

    /// <summary>ISO 639-1 code of the original language.</summary>
    public string? Language { get; init; }

    public bool HideWatched { get; init; }

    /// <summary>
    /// Any treats every sort other than Popular as a change, so Popular is the order of the
    /// unfiltered listing.
    /// </summary>
    public BrowseSort Sort { get; init; }

    /// <summary>The choices the rating filter offers.</summary>
    public static readonly int[] Ratings = { 6, 7, 8 };

    /// <summary>A fixed set rather than every language known.</summary>
    public static readonly string[] Languages = { "en", "ja", "ko", "fr", "es", "de", "it", "hi", "zh", "cs", "da", "sv" };

    /// <summary>The newest year the range may reach.</summary>
    public static int ThisYear => DateTime.Now.Year;

    /// <summary>Whether anything is different from a bare listing.</summary>
    public bool Any
        => Type != BrowseType.All
           || YearFrom is not null
           || YearTo is not null
           || Genres.Count > 0
           || MinRating is not null
           || Length is not null
           || Language is not null
           || HideWatched
           || Sort != BrowseSort.Popular;

    /// <summary>Switching what is being found clears what only the other kind can answer.</summary>
    public SearchFilters WithType(BrowseType type) => this with { Type = type, Length = type == BrowseType.Movies ? Length : null };

    /// <summary>
    /// Every value not listed, including All, falls through to "All".
    /// </summary>
    public static string TypeLabel(BrowseType type) => type switch
    {
        BrowseType.Movies => "Movies",
        BrowseType.Shows => "Series",
        BrowseType.Animes => "Anime",
        _ => "All",
    };

    public static string SortLabel(BrowseSort sort) => sort switch
    {
        BrowseSort.Newest => "Newest",
        BrowseSort.Rating => "Top rated",
        _ => "Popular",
    };

    public static string LengthLabel(BrowseLength length) => length switch
    {
        BrowseLength.Short => "Under 1½ h",
        BrowseLength.Medium => "1½ to 2½ h",
        _ => "Over 2½ h",
    };

    /// <summary>
    /// Only Scifi needs different spelling; every other genre shows its enum name.
    /// </summary>
    public static string GenreLabel(Genre genre) => genre == Genre.Scifi ? "Sci-Fi" : genre.ToString();

    /// <summary>Only the first genre is named when many are picked: two full words would not fit the button.</summary>
    public string? GenresLabel()
    {
        // Walks Genre in declaration order, so the genre named is the earliest declared among
        // those picked, not the first one the user chose; the cast to nullable lets FirstOrDefault
        // return null when nothing matches.
        var first = Enum.GetValues<Genre>().Cast<Genre?>().FirstOrDefault(g => Genres.Contains(g!.Value));

        // With two genres picked this gives "Name +1"; with one, just the name.
        return first is null ? null : Genres.Count > 1 ? $"{GenreLabel(first.Value)} +{Genres.Count - 1}" : GenreLabel(first.Value);
    }

    /// <summary>A decade is a decade ("1990s"), whichever two edges of it were asked for.</summary>
    public static string? YearLabel(int? from, int? to, int? now = null)
    {
        // Passing now fixes the current year; otherwise the local clock's year is used.
        var currentYear = now ?? ThisYear;

        if (from is null && to is null)
        {
            return null;
        }

        if (from is { } f && to is { } t)
        {
            // 1990–1999 gives "1990s", and 2020–2025 with now 2025 also gives "2020s" because the
            // current decade is unfinished; 1995–1999 stays "1995–1999" and 2001–2001 gives
            // "2001".
            return f == t
                       ? f.ToString(System.Globalization.CultureInfo.InvariantCulture)
                       : f % 10 == 0 && (t == f + 9 || (t == currentYear && t < f + 9))
                           ? $"{f}s"
                           : $"{f}–{t}";
        }

        // With only one edge: no start gives "Until 1999"; a start of 2025 in 2025 gives "2025";
        // 2020 in 2025 gives "2020s" since 2029 ≥ 2025; 1990 gives "Since 1990".
        return from is null
                   ? $"Until {to}"
                   : from == currentYear
                       ? from.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                       : from % 10 == 0 && from + 9 >= currentYear
                           ? $"{from}s"
                           : $"Since {from}";
    }

    /// <summary>Decades from 1970 on.</summary>
    public static List<(string Label, int from, int to)> Decades(int? now = null)
    {
        var currentYear = now ?? ThisYear;
        var decades = new List<(string, int, int)>();

        // With now 2025 this yields starts 1970 through 2020, six decades.
        for (var start = 1970; start <= currentYear; start += 10)
        {
            // Before 2000 the name is two digits ("70s"), afterwards full ("2000s"); the end is
            // clamped to the current year so the last range matches what YearLabel names as a
            // decade.
            decades.Add(((start < 2000 ? $"{start % 100:00}s" : $"{start}s"), start, Math.Min(start + 9, currentYear)));
        }

        return decades;
    }

    /// <summary>"12 titles": a plural rule is a rule whatever locale the machines run in.</summary>
    public static string TitleCount(int count)
        => count.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-US")) + " "
           + (count == 1 ? "title" : "titles");
}
