/*
 * Stands in for the backend's catalogue routes: home shelves per filter, search, browse with its
 * filters, sort and pages, and title detail, seasons and recommendations. All of it is computed from
 * the small catalogue in catalog.json (a few movies, series with seasons and episodes, anime, people).
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GardanorStandIn;

public static partial class Catalog
{
    public sealed class Episode
    {
        public int EpisodeNumber { get; set; }
        public string Name { get; set; }
        public string Overview { get; set; }
        public string AirDate { get; set; }
        public int? RuntimeMinutes { get; set; }
    }

    public sealed class Season
    {
        public int SeasonNumber { get; set; }
        public string Name { get; set; }
        public string Overview { get; set; }
        public List<Episode> Episodes { get; set; } = [];
    }

    public sealed class Entry
    {
        public int Id { get; set; }
        public string Category { get; set; }
        public string Title { get; set; }
        public string ImdbId { get; set; }
        public string Overview { get; set; }
        public string ReleaseDate { get; set; }
        public double Rating { get; set; }
        public double Popularity { get; set; }
        public string Language { get; set; }
        public int? RuntimeMinutes { get; set; }
        public List<string> Genres { get; set; } = [];
        public string Certification { get; set; }
        public List<JsonElement> Credits { get; set; } = [];
        public List<JsonElement> Videos { get; set; } = [];
        public List<Season> Seasons { get; set; } = [];

        /// <summary>The newest aired date: the release, or a later episode that has aired.</summary>
        public string LatestAired => Seasons.SelectMany(s => s.Episodes).Select(e => e.AirDate)
            .Where(Aired).Append(ReleaseDate).Max(StringComparer.Ordinal);
    }

    public sealed class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public List<int> KnownFor { get; set; } = [];
    }

    private sealed class Data
    {
        public List<Entry> Titles { get; set; } = [];
        public List<Person> People { get; set; } = [];
    }

    private static readonly Data Loaded = Load();
    public static IReadOnlyList<Entry> Titles => Loaded.Titles;

    // Small, so the small catalogue still spans more than one page of a browse.
    private const int PageSize = 4;
    private static readonly string[] Categories = ["movies", "shows", "animes"];

    [GeneratedRegex(@"^([+-]\d+)d$")]
    private static partial Regex Relative();

    /// <summary>Reads catalog.json; a date written "-30d" becomes the day 30 days before today.</summary>
    private static Data Load()
    {
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        var data = JsonSerializer.Deserialize<Data>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        foreach (var item in data.Titles)
        {
            item.ReleaseDate = Day(item.ReleaseDate);
            foreach (var episode in item.Seasons.SelectMany(s => s.Episodes)) episode.AirDate = Day(episode.AirDate);
        }
        return data;
    }

    private static string Day(string date) => Relative().Match(date ?? "") is { Success: true } m
        ? DateTime.UtcNow.Date.AddDays(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd")
        : date;

    public static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

    /// <summary>Whether a date (yyyy-MM-dd) is today or earlier.</summary>
    public static bool Aired(string date) => date is not null && string.CompareOrdinal(date, Today) <= 0;

    public static Entry Find(string category, int id) => Titles.FirstOrDefault(t => t.Category == category && t.Id == id);

    /// <summary>A title as MediaItem; art the catalogue lacks stays out, and the client draws a blank.</summary>
    public static object Item(Entry t) => new
    {
        id = t.Id,
        category = t.Category,
        title = t.Title,
        overview = t.Overview,
        releaseDate = t.ReleaseDate,
        rating = t.Rating,
    };

    public static void Map(RouteGroupBuilder v1)
    {
        v1.MapGet("/home/shelves", (string filter) =>
        {
            var category = filter is null or "all" ? null : filter;
            if (category is not null && !Categories.Contains(category)) return StandIn.Error(400, "bad_request", "filter must be all, movies, shows or animes");
            var shown = Titles.Where(t => category is null || t.Category == category).ToList();
            // New releases: anything out, or with a new episode out, in the last four months.
            var recent = DateTime.UtcNow.AddDays(-120).ToString("yyyy-MM-dd");
            return StandIn.Reply(new
            {
                newReleases = shown.Where(t => Aired(t.ReleaseDate) && string.CompareOrdinal(t.LatestAired, recent) >= 0)
                    .OrderByDescending(t => t.LatestAired, StringComparer.Ordinal).Select(Item),
                popular = shown.OrderByDescending(t => t.Popularity).Select(Item),
            });
        });

        v1.MapGet("/search", (string q) =>
        {
            var text = q?.Trim() ?? "";
            if (text.Length == 0) return StandIn.Error(400, "bad_request", "q is required");
            var hits = Titles.Select(t => (t, at: t.Title.IndexOf(text, StringComparison.OrdinalIgnoreCase))).Where(h => h.at >= 0)
                // Titles that start with the text come first, then the more popular.
                .OrderBy(h => h.at == 0 ? 0 : 1).ThenByDescending(h => h.t.Popularity).ToList();
            IEnumerable<object> Of(string kind) => hits.Where(h => kind is null || h.t.Category == kind).Select(h => Hit(h.t, h.at, text.Length));
            var people = Loaded.People.Select(p => (p, at: p.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase))).Where(h => h.at >= 0)
                .Select(h => new
                {
                    id = h.p.Id,
                    name = h.p.Name,
                    role = h.p.Role,
                    knownFor = h.p.KnownFor.Select(id => Titles.FirstOrDefault(t => t.Id == id)?.Title).Where(n => n is not null),
                    match = new { start = h.at, length = text.Length },
                });
            return StandIn.Reply(new
            {
                query = text,
                top = Of(null).FirstOrDefault(),
                movies = Of("movies"),
                shows = Of("shows"),
                animes = Of("animes"),
                people,
            });
        });

        v1.MapGet("/browse", (string type, string q, string yearFrom, string yearTo, string genres, string minRating,
            string length, string language, string sort, string page) =>
        {
            var category = type switch { null or "all" => "", "movies" or "shows" or "animes" => type, _ => null };
            if (category is null) return StandIn.Error(400, "bad_request", "type must be all, movies, shows or animes");
            if (!Number(yearFrom, out var from) || !Number(yearTo, out var to) || !Number(minRating, out var rating) || !Number(page, out var number))
                return StandIn.Error(400, "bad_request", "yearFrom, yearTo, minRating and page are whole numbers");
            if (length is not (null or "short" or "medium" or "long")) return StandIn.Error(400, "bad_request", "length must be short, medium or long");
            if (sort is not (null or "popular" or "newest" or "rating")) return StandIn.Error(400, "bad_request", "sort must be popular, newest or rating");
            var wanted = genres?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
            var found = Titles.Where(t =>
                (category.Length == 0 || t.Category == category)
                && (string.IsNullOrWhiteSpace(q) || t.Title.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                && (from is null || Year(t) >= from) && (to is null || Year(t) <= to)
                && wanted.All(t.Genres.Contains)
                && (rating is null || t.Rating >= rating)
                && (length is null || LengthOf(t) == length)
                && (string.IsNullOrEmpty(language) || t.Language == language)).ToList();
            var sorted = sort switch
            {
                "newest" => found.OrderByDescending(t => t.ReleaseDate, StringComparer.Ordinal),
                "rating" => found.OrderByDescending(t => t.Rating),
                _ => found.OrderByDescending(t => t.Popularity),
            };
            var at = Math.Max(1, number ?? 1);
            return StandIn.Reply(new
            {
                page = at,
                totalPages = Math.Max(1, (found.Count + PageSize - 1) / PageSize),
                totalResults = found.Count,
                genres = found.SelectMany(t => t.Genres).Distinct().Order(),
                results = sorted.Skip((at - 1) * PageSize).Take(PageSize).Select(Item),
            });
        });

        v1.MapGet("/titles/{category}/{tmdbId:int}", (string category, int tmdbId) =>
        {
            if (Find(category, tmdbId) is not { } t) return StandIn.Error(404, "not_found", "No such title");
            var seasons = t.Seasons.Select(s => new
            {
                seasonNumber = s.SeasonNumber,
                name = s.Name,
                overview = s.Overview,
                airDate = s.Episodes.FirstOrDefault()?.AirDate,
                episodeCount = s.Episodes.Count,
            }).ToList();
            return StandIn.Reply(new
            {
                id = t.Id,
                category = t.Category,
                title = t.Title,
                overview = t.Overview,
                releaseDate = t.ReleaseDate,
                rating = t.Rating,
                imdbId = t.ImdbId,
                genres = t.Genres,
                runtimeMinutes = t.RuntimeMinutes,
                seasonCount = t.Category == "movies" ? (int?)null : seasons.Count,
                episodeCount = t.Category == "movies" ? (int?)null : seasons.Sum(s => s.episodeCount),
                seasons,
                backdrops = Array.Empty<string>(),
                videos = t.Videos,
                certification = t.Certification,
                credits = t.Credits,
            });
        });

        v1.MapGet("/titles/{category}/{tmdbId:int}/recommendations", (string category, int tmdbId) =>
        {
            if (Find(category, tmdbId) is not { } t) return StandIn.Error(404, "not_found", "No such title");
            // Others sharing the most genres, the same kind first.
            return StandIn.Reply(Titles.Where(o => o != t)
                .Select(o => (o, shared: o.Genres.Intersect(t.Genres).Count() * 2 + (o.Category == t.Category ? 1 : 0)))
                .Where(x => x.shared > 1).OrderByDescending(x => x.shared).ThenByDescending(x => x.o.Popularity)
                .Take(10).Select(x => Item(x.o)));
        });

        v1.MapGet("/titles/{category}/{tmdbId:int}/seasons/{number:int}", (string category, int tmdbId, int number) =>
        {
            if (Find(category, tmdbId)?.Seasons.FirstOrDefault(s => s.SeasonNumber == number) is not { } season)
                return StandIn.Error(404, "not_found", "No such season");
            return StandIn.Reply(new
            {
                tmdbId,
                seasonNumber = season.SeasonNumber,
                name = season.Name,
                overview = season.Overview,
                episodes = season.Episodes,
            });
        });
    }

    private static object Hit(Entry t, int at, int length) => new
    {
        id = t.Id,
        category = t.Category,
        title = t.Title,
        overview = t.Overview,
        releaseDate = t.ReleaseDate,
        rating = t.Rating,
        match = new { start = at, length },
    };

    private static int Year(Entry t) => int.Parse(t.ReleaseDate[..4], CultureInfo.InvariantCulture);

    /// <summary>Short, medium or long: a film by its running time, a series by its episodes'.</summary>
    private static string LengthOf(Entry t) => t.Category == "movies"
        ? t.RuntimeMinutes switch { < 90 => "short", <= 140 => "medium", _ => "long" }
        : t.RuntimeMinutes switch { < 30 => "short", <= 50 => "medium", _ => "long" };

    private static bool Number(string text, out int? value)
    {
        value = null;
        if (string.IsNullOrEmpty(text)) return true;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }
}
