/*
 * Stands in for the backend's 18+ area (/v1/adult/...) and for the 18+ source add-on it recommends.
 * Per user it keeps the switch, the source link and the saved scenes (frozen copies the client
 * pushes, with favourite, watch-later and progress); turning 18+ off forgets them. The catalogue of
 * scenes, performers and studios is a small list in code. Finding a scene's sources is a loop with
 * the client: the stand-in names the add-on URLs to fetch (the manifest, then the scene's streams),
 * and once the client has sent back what they returned it answers done with the versions found.
 * The add-on it names and recommends is served here too, at the request's own scheme://host.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GardanorStandIn;

public static class Adult
{
    private sealed record Studio(string Id, string Name);
    private sealed record Performer(string Id, string Name, string Birthdate, string Gender, string Country);
    private sealed record Scene(string Id, string Title, string Date, int Duration, string StudioId, string[] PerformerIds, string[] Tags, string Description);

    private static readonly Studio[] Studios =
    [
        new("st-lumen", "Lumen House"),
        new("st-velvet", "Velvet Harbor"),
        new("st-north", "North Quay Films"),
    ];

    private static readonly Performer[] Performers =
    [
        new("pf-ada", "Ada Marlowe", "1994-03-12", "female", "GB"),
        new("pf-noor", "Noor Vessel", "1996-07-30", "female", "NL"),
        new("pf-theo", "Theo Brandt", "1991-11-02", "male", "DE"),
        new("pf-june", "June Calder", "1998-01-19", "female", "US"),
    ];

    private static readonly Scene[] Scenes =
    [
        new("sc-1001", "Late Light", "2024-09-15", 1860, "st-lumen", ["pf-ada", "pf-theo"], ["romance"], "An evening in a studio flat."),
        new("sc-1002", "Harbour Nights", "2024-06-02", 2410, "st-velvet", ["pf-noor"], ["solo"], "A night by the water."),
        new("sc-1003", "Second Draft", "2023-12-20", 1520, "st-north", ["pf-june", "pf-theo"], ["couple"], "Two writers and one deadline."),
        new("sc-1004", "Morning Rain", "2025-02-11", 1980, "st-lumen", ["pf-noor", "pf-ada"], ["romance"], "A slow start to the day."),
        new("sc-1005", "Open House", "2022-08-05", 2700, "st-velvet", ["pf-june"], ["solo"], "A viewing that runs long."),
        new("sc-1006", "The Long Table", "2025-05-23", 3125, "st-north", ["pf-ada", "pf-june", "pf-theo"], ["group"], "Dinner, then dessert."),
    ];

    private const int PageSize = 20;

    /// <summary>Saved scenes are capped like the backend's, newest first.</summary>
    private const int SavedCap = 200;

    private sealed class Entry
    {
        public JsonNode Scene;
        public bool Favorite, WatchLater;
        public int? Position, Duration;
        public string WatchedAt;
    }

    private sealed class AdultState
    {
        public bool Enabled;
        public string EnabledAt, SourceUrl;
        /// <summary>Most recently changed first.</summary>
        public readonly List<Entry> Saved = [];
    }

    private static readonly ConcurrentDictionary<string, AdultState> States = new();

    public static void Map(RouteGroupBuilder v1, WebApplication app)
    {
        v1.MapGet("/adult/settings", (HttpRequest request) => Settings(States.For(StandIn.UserOf(request))));
        v1.MapPatch("/adult/settings", async (HttpRequest request) =>
        {
            var state = States.For(StandIn.UserOf(request));
            var body = await StandIn.BodyAsync(request);
            // Only the keys sent change; "sourceUrl": null removes the source.
            if (body.TryGetPropertyValue("sourceUrl", out var link) && link is not null &&
                !(Uri.TryCreate(link.GetValue<string>().Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
                return StandIn.Error(400, "bad_request", "That doesn't look like an add-on link");
            lock (state)
            {
                if (body.ContainsKey("sourceUrl")) state.SourceUrl = link?.GetValue<string>().Trim();
                if (body["enabled"] is { } enabled)
                {
                    var on = enabled.GetValue<bool>();
                    if (on && !state.Enabled) state.EnabledAt = DateTime.UtcNow.ToString("O");
                    // Turning off forgets what was saved and watched there.
                    if (!on) { state.EnabledAt = null; state.Saved.Clear(); }
                    state.Enabled = on;
                }
                return Settings(state);
            }
        });
        v1.MapGet("/adult/sources/recommended", (HttpRequest request) => StandIn.Reply(new { url = AddonUrl(request), name = "Stand-in 18+" }));

        v1.MapGet("/adult/saved", (HttpRequest request) =>
        {
            var state = States.For(StandIn.UserOf(request));
            lock (state)
            {
                return StandIn.Reply(new
                {
                    continueWatching = state.Saved.Where(Unfinished).OrderByDescending(e => e.WatchedAt, StringComparer.Ordinal).Select(Json).ToList(),
                    favorites = state.Saved.Where(e => e.Favorite).Select(Json).ToList(),
                    watchLater = state.Saved.Where(e => e.WatchLater).Select(Json).ToList(),
                });
            }
        });
        v1.MapPut("/adult/saved/{id}", async (HttpRequest request, string id) =>
        {
            var state = States.For(StandIn.UserOf(request));
            if (!state.Enabled) return StandIn.Error(403, "forbidden", "Turn on 18+ first");
            if (Scenes.All(s => s.Id != id)) return StandIn.Error(404, "not_found", "No such scene");
            var body = await StandIn.BodyAsync(request);
            lock (state)
            {
                var entry = state.Saved.FirstOrDefault(e => e.Scene["id"]?.GetValue<string>() == id) ?? new Entry();
                state.Saved.Remove(entry);
                entry.Scene = body["scene"]?.DeepClone() ?? entry.Scene ?? Summary(Scenes.First(s => s.Id == id));
                if (body["favorite"] is { } favorite) entry.Favorite = favorite.GetValue<bool>();
                if (body["watchLater"] is { } later) entry.WatchLater = later.GetValue<bool>();
                if (body["positionSeconds"] is { } position)
                {
                    entry.Position = position.GetValue<int>();
                    entry.Duration = body["durationSeconds"]?.GetValue<int>() ?? entry.Duration;
                    entry.WatchedAt = DateTime.UtcNow.ToString("O");
                }
                // An entry with no flag and no progress is nothing to keep.
                if (entry.Favorite || entry.WatchLater || entry.Position is not null) state.Saved.Insert(0, entry);
                if (state.Saved.Count > SavedCap) state.Saved.RemoveRange(SavedCap, state.Saved.Count - SavedCap);
                return StandIn.Reply(Json(entry));
            }
        });

        v1.MapPost("/adult/scenes/{id}/sources", async (HttpRequest request, string id) =>
        {
            var state = States.For(StandIn.UserOf(request));
            if (!state.Enabled) return StandIn.Error(403, "forbidden", "Turn on 18+ first");
            if (Scenes.All(s => s.Id != id)) return StandIn.Error(404, "not_found", "No such scene");
            if (state.SourceUrl is not { } manifest) return Step("no_source");
            var fetched = (await StandIn.BodyAsync(request))["fetched"]?.AsArray() ?? [];
            JsonNode Answer(string url) => fetched.FirstOrDefault(a => a?["url"]?.GetValue<string>() == url);
            // First the add-on's manifest, then its streams for this scene.
            var first = Answer(manifest);
            if (first is null) return Step("fetch", [manifest]);
            if (first["ok"]?.GetValue<bool>() != true) return Step("source_failed");
            var streamsUrl = Base(manifest) + "/stream/movie/" + Uri.EscapeDataString(id) + ".json";
            var second = Answer(streamsUrl);
            if (second is null) return Step("fetch", [streamsUrl]);
            if (second["ok"]?.GetValue<bool>() != true) return Step("source_failed");
            var sources = (second["streams"]?.AsArray() ?? []).Where(s => s?["infoHash"] is not null).Select(Source).ToList();
            return Step("done", [], sources);
        });

        v1.MapGet("/adult/home", (HttpRequest request) => StandIn.Reply(new
        {
            scenes = Scenes.OrderByDescending(s => s.Date, StringComparer.Ordinal).Select(s => Summary(s)).ToList(),
            performers = Performers.Select(p => PerformerJson(p)).ToList(),
            studios = Studios.Select(s => StudioJson(s)).ToList(),
        }));
        v1.MapGet("/adult/scenes", (HttpRequest request, string q, string performerId, string studioId, int? page) =>
            Page(Scenes.Where(s => Matches(s.Title, q) && (performerId is null || s.PerformerIds.Contains(performerId)) &&
                (studioId is null || s.StudioId == studioId)).Select(s => Summary(s)), page));
        v1.MapGet("/adult/scenes/{id}", (HttpRequest request, string id) =>
        {
            if (Scenes.FirstOrDefault(s => s.Id == id) is not { } scene) return StandIn.Error(404, "not_found", "No such scene");
            var detail = Summary(scene);
            detail["description"] = scene.Description;
            detail["posterUrl"] = null;
            detail["trailerUrl"] = null;
            detail["tags"] = new JsonArray(scene.Tags.Select(t => (JsonNode)t).ToArray());
            detail["cast"] = new JsonArray(scene.PerformerIds.Select(p => (JsonNode)PerformerJson(Performers.First(x => x.Id == p))).ToArray());
            detail["studioLogoUrl"] = null;
            return StandIn.Reply(detail);
        });
        v1.MapGet("/adult/performers", (HttpRequest request, string q, int? page) =>
            Page(Performers.Where(p => Matches(p.Name, q)).Select(p => PerformerJson(p)), page));
        v1.MapGet("/adult/performers/{id}", (HttpRequest request, string id) =>
            Performers.FirstOrDefault(p => p.Id == id) is { } performer
                ? StandIn.Reply(PerformerJson(performer))
                : StandIn.Error(404, "not_found", "No such performer"));
        v1.MapGet("/adult/studios", (HttpRequest request, string q, int? page) =>
            Page(Studios.Where(s => Matches(s.Name, q)).Select(s => StudioJson(s)), page));
        v1.MapGet("/adult/studios/{id}", (HttpRequest request, string id) =>
            Studios.FirstOrDefault(s => s.Id == id) is { } studio
                ? StandIn.Reply(StudioJson(studio))
                : StandIn.Error(404, "not_found", "No such studio"));

        // The add-on itself: a manifest and each scene's streams, as a Stremio-style add-on answers.
        app.MapGet("/adult-addon/manifest.json", () => StandIn.Reply(new
        {
            id = "standin.adult",
            name = "Stand-in 18+",
            version = "1.0.0",
            types = new[] { "movie" },
            idPrefixes = new[] { "sc-" },
            resources = new[] { "stream" },
            catalogs = Array.Empty<object>(),
        }));
        // Each known scene always gets the same two streams, 1080p and 720p, and every field in
        // them is built from the scene's id and title. A real Stremio-style add-on lists the
        // streams it actually has for a title.
        app.MapGet("/adult-addon/stream/movie/{file}", (string file) =>
        {
            var id = file.EndsWith(".json", StringComparison.Ordinal) ? file[..^5] : file;
            var scene = Scenes.FirstOrDefault(s => s.Id == id);
            return StandIn.Reply(new
            {
                streams = scene is null ? [] : new[] { "1080p", "720p" }.Select(quality => new
                {
                    name = "Stand-in\n" + quality,
                    title = scene.Title + " " + quality,
                    infoHash = Hash(scene.Id + quality),
                    fileIdx = 0,
                    behaviorHints = new { bingeGroup = "standin-" + quality, filename = scene.Title.Replace(' ', '.') + "." + quality + ".mp4" },
                }).ToArray(),
            });
        });
    }

    /// <summary>The recommended add-on, at the address this request came in on.</summary>
    private static string AddonUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}/adult-addon/manifest.json";

    /// <summary>An add-on's base is its manifest link without the file name.</summary>
    internal static string Base(string manifest) =>
        manifest.EndsWith("/manifest.json", StringComparison.Ordinal) ? manifest[..^"/manifest.json".Length] : manifest.TrimEnd('/');

    /// <summary>
    /// The info hash is the SHA-1 of the scene id joined to the quality, in lowercase hex. For
    /// sc-1001 at 1080p, the text hashed is "sc-10011080p". The result has the 40-character shape
    /// of a BitTorrent v1 info hash but belongs to no torrent. A real add-on's info hash names the
    /// torrent a client would download, so the magnet links built from these hashes lead nowhere.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    private static IResult Settings(AdultState state)
    {
        lock (state)
            return StandIn.Reply(new { available = true, enabled = state.Enabled, enabledAt = state.EnabledAt, sourceUrl = state.SourceUrl });
    }

    private static IResult Step(string status, List<string> fetch = null, List<JsonObject> sources = null) =>
        StandIn.Reply(new { status, fetch = fetch ?? [], sources = sources ?? [] });

    /// <summary>One version the add-on listed, in the backend's source form.</summary>
    private static JsonObject Source(JsonNode stream)
    {
        var hash = stream["infoHash"]!.GetValue<string>();
        var name = stream["name"]?.GetValue<string>() ?? "";
        var quality = name.Contains("1080p") ? "1080p" : name.Contains("720p") ? "720p" : "SD";
        return new JsonObject
        {
            ["id"] = hash,
            ["provider"] = name.Split('\n')[0],
            ["title"] = stream["title"]?.GetValue<string>() ?? "",
            ["quality"] = quality,
            ["sizeLabel"] = "",
            ["infoHash"] = hash,
            ["fileIndex"] = stream["fileIdx"]?.GetValue<int>(),
            ["fileName"] = stream["behaviorHints"]?["filename"]?.GetValue<string>(),
            ["magnet"] = "magnet:?xt=urn:btih:" + hash,
            ["cachedOn"] = new JsonArray(),
            ["resolution"] = quality,
            ["isInstant"] = false,
            ["inSizeBand"] = true,
            ["isBest"] = false,
            ["isPick"] = false,
        };
    }

    private static bool Unfinished(Entry e) =>
        e.Position > 0 && (e.Duration is not { } length || e.Position < length * 0.9);

    private static object Json(Entry e) => new
    {
        scene = e.Scene,
        favorite = e.Favorite,
        watchLater = e.WatchLater,
        positionSeconds = e.Position,
        durationSeconds = e.Duration,
        watchedAt = e.WatchedAt,
    };

    private static bool Matches(string text, string q) =>
        string.IsNullOrWhiteSpace(q) || text.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase);

    private static IResult Page<T>(IEnumerable<T> all, int? page)
    {
        var list = all.ToList();
        var number = Math.Max(1, page ?? 1);
        return StandIn.Reply(new
        {
            page = number,
            totalPages = Math.Max(1, (list.Count + PageSize - 1) / PageSize),
            results = list.Skip((number - 1) * PageSize).Take(PageSize).ToList(),
        });
    }

    /// <summary>Art is left blank: the client shows its placeholder.</summary>
    private static JsonObject Summary(Scene s) => new()
    {
        ["id"] = s.Id,
        ["kind"] = "scene",
        ["title"] = s.Title,
        ["date"] = s.Date,
        ["durationSeconds"] = s.Duration,
        ["studio"] = new JsonObject { ["id"] = s.StudioId, ["name"] = Studios.First(x => x.Id == s.StudioId).Name },
        ["performers"] = new JsonArray(s.PerformerIds.Select(p => (JsonNode)Performers.First(x => x.Id == p).Name).ToArray()),
        ["imageUrl"] = "",
    };

    private static JsonObject PerformerJson(Performer p) => new()
    {
        ["id"] = p.Id,
        ["name"] = p.Name,
        ["birthdate"] = p.Birthdate,
        ["gender"] = p.Gender,
        ["country"] = p.Country,
        ["imageUrl"] = "",
    };

    private static JsonObject StudioJson(Studio s) => new()
    {
        ["id"] = s.Id,
        ["name"] = s.Name,
        ["logoUrl"] = "",
    };
}
