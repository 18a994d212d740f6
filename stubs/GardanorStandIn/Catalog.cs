/*
 * Stands in for the backend's catalogue routes: home shelves per filter, search, browse with its
 * filters, sort and pages, and title detail, seasons and recommendations. All of it is computed from
 * the small catalogue in catalog.json (a few movies, series with seasons and episodes, anime, people).
 * Every title's poster and backdrop and every episode's still is an address under /images, where one
 * blank image made in code answers them all.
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

    /// <summary>A title as MediaItem.</summary>
    public static object Item(Entry t, HttpRequest request) => new
    {
        id = t.Id,
        category = t.Category,
        title = t.Title,
        overview = t.Overview,
        releaseDate = t.ReleaseDate,
        rating = t.Rating,
        posterUrl = Image(request, "poster", t),
        backdropUrl = Image(request, "backdrop", t),
    };

    /// <summary>
    /// Where a title's art is served: named by its kind, title and episode, so that a client keeping
    /// images by their last path segments keeps each one apart.
    /// </summary>
    private static string Image(HttpRequest request, string kind, Entry t, string episode = "") =>
        $"{request.Scheme}://{request.Host}/images/{kind}/{t.Category}-{t.Id}{episode}.bmp";

    /// <summary>A 2×3 grey 24-bit BMP: its file header, its info header, then three rows of two pixels padded to 8 bytes.</summary>
    private static readonly byte[] Blank = MakeBlank();

    private static byte[] MakeBlank()
    {
        var bytes = new byte[54 + 3 * 8];
        using var file = new BinaryWriter(new MemoryStream(bytes));
        file.Write("BM"u8); file.Write(bytes.Length); file.Write(0); file.Write(54);
        file.Write(40); file.Write(2); file.Write(3); file.Write((short)1); file.Write((short)24); file.Write(0); file.Write(3 * 8);
        for (var i = 54; i < bytes.Length; i++) bytes[i] = 0x80;
        return bytes;
    }

    public static void Map(RouteGroupBuilder v1, WebApplication app)
    {
        app.MapGet("/images/{kind}/{name}", () => Results.File(Blank, "image/bmp"));

        v1.MapGet("/home/shelves", (HttpRequest request, string filter) =>
        {
            var category = filter is null or "all" ? null : filter;
            if (category is not null && !Categories.Contains(category)) return StandIn.Error(400, "bad_request", "filter must be all, movies, shows or animes");
            var shown = Titles.Where(t => category is null || t.Category == category).ToList();
            // New releases: anything out, or with a new episode out, in the last four months.
            var recent = DateTime.UtcNow.AddDays(-120).ToString("yyyy-MM-dd");
            return StandIn.Reply(new
            {
                newReleases = shown.Where(t => Aired(t.ReleaseDate) && string.CompareOrdinal(t.LatestAired, recent) >= 0)
                    .OrderByDescending(t => t.LatestAired, StringComparer.Ordinal).Select(t => Item(t, request)),
                popular = shown.OrderByDescending(t => t.Popularity).Select(t => Item(t, request)),
            });
        });

        v1.MapGet("/search", (HttpRequest request, string q) =>
        {
            var text = q?.Trim() ?? "";
            if (text.Length == 0) return StandIn.Error(400, "bad_request", "q is required");
            var hits = Titles.Select(t => (t, at: t.Title.IndexOf(text, StringComparison.OrdinalIgnoreCase))).Where(h => h.at >= 0)
                // Titles that start with the text come first, then the more popular.
                .OrderBy(h => h.at == 0 ? 0 : 1).ThenByDescending(h => h.t.Popularity).ToList();
            IEnumerable<object> Of(string kind) => hits.Where(h => kind is null || h.t.Category == kind).Select(h => Hit(h.t, h.at, text.Length, request));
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

        v1.MapGet("/browse", (HttpRequest request, string type, string q, string yearFrom, string yearTo, string genres, string minRating,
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
                results = sorted.Skip((at - 1) * PageSize).Take(PageSize).Select(t => Item(t, request)),
            });
        });

        v1.MapGet("/titles/{category}/{tmdbId:int}", (HttpRequest request, string category, int tmdbId) =>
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
                posterUrl = Image(request, "poster", t),
                backdropUrl = Image(request, "backdrop", t),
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

        v1.MapGet("/titles/{category}/{tmdbId:int}/recommendations", (HttpRequest request, string category, int tmdbId) =>
        {
            if (Find(category, tmdbId) is not { } t) return StandIn.Error(404, "not_found", "No such title");
            // Others sharing the most genres, the same kind first.
            return StandIn.Reply(Titles.Where(o => o != t)
                .Select(o => (o, shared: o.Genres.Intersect(t.Genres).Count() * 2 + (o.Category == t.Category ? 1 : 0)))
                .Where(x => x.shared > 1).OrderByDescending(x => x.shared).ThenByDescending(x => x.o.Popularity)
                .Take(10).Select(x => Item(x.o, request)));
        });

        v1.MapGet("/titles/{category}/{tmdbId:int}/seasons/{number:int}", (HttpRequest request, string category, int tmdbId, int number) =>
        {
            if (Find(category, tmdbId) is not { } t || t.Seasons.FirstOrDefault(s => s.SeasonNumber == number) is not { } season)
                return StandIn.Error(404, "not_found", "No such season");
            return StandIn.Reply(new
            {
                tmdbId,
                seasonNumber = season.SeasonNumber,
                name = season.Name,
                overview = season.Overview,
                episodes = season.Episodes.Select(e => new
                {
                    e.EpisodeNumber, e.Name, e.Overview, e.AirDate, e.RuntimeMinutes,
                    stillUrl = Image(request, "still", t, $"-s{number}e{e.EpisodeNumber}"),
                }),
            });
        });
    }

    private static object Hit(Entry t, int at, int length, HttpRequest request) => new
    {
        id = t.Id,
        category = t.Category,
        title = t.Title,
        overview = t.Overview,
        releaseDate = t.ReleaseDate,
        rating = t.Rating,
        posterUrl = Image(request, "poster", t),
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
