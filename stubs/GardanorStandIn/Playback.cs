/*
 * Stands in for the backend's sources, subtitles and playback routes, and for the add-ons and the
 * debrid file host behind them. GET /v1/sources/feeds names the user's own add-on (the sources
 * add-on saved in the preferences) as the primary feed, none while there is none, and one fallback
 * add-on. This stand-in serves three add-ons under /addons, each with its manifest, whose
 * Stremio-style {streams:[...]} are computed from the title id. POST /v1/sources/rank turns whatever
 * the client gathered back into ranked versions: one per info hash, those within the quality ceiling
 * (the body's, else the saved one) first, then cached ones, then by resolution and size, the title's
 * pick (PUT /v1/picks) ahead of all. POST /v1/playback/resolve answers a Real-Debrid or AllDebrid
 * link with device requests for the client's Relay, two rounds, until every one has an answer;
 * then, like the other services at once, it gives a stream URL under /streams that serves a small
 * generated file with Range support (a test can have the next whole one drop partway). A version that is not cached is "processing" first and ready
 * on the second poll. Subtitles work alike: a feed naming the subtitle add-on under /addons/subs, and a rank that
 * puts the asked languages and the file's own release first.
 *
 * Rules of this stand-in, not of the backend: alpha and beta know no title whose TMDB id is
 * 900000 or above, so only the fallback finds those; a hash whose first hex digit is even is
 * cached on every service the user has linked; a service whose paid time has run out needs
 * reconnecting.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GardanorStandIn;

public static class Playback
{
    /// <summary>
    /// The replies here carry required keys whose value may be null, which the client insists on
    /// seeing, so nulls are written.
    /// </summary>
    private static readonly JsonSerializerOptions Full = new(JsonSerializerDefaults.Web);

    /// <summary>The add-ons this stand-in serves, with the resolutions each one carries; gamma is the fallback.</summary>
    private static readonly (string Feed, bool Fallback, string[] Resolutions)[] Addons =
    [
        ("alpha", false, ["2160p", "1080p"]),
        ("beta", false, ["1080p", "720p"]),
        ("gamma", true, ["720p"]),
    ];

    /// <summary>What the ranking learned of each hash, so that resolve can name the file.</summary>
    private static readonly ConcurrentDictionary<string, string> Releases = new();

    /// <summary>Track languages reported by players, by info hash: shared by every user, as on the backend.</summary>
    private static readonly ConcurrentDictionary<string, JsonObject> Tracks = new();

    /// <summary>Downloads a service is making, by remote id: how many times each was asked about.</summary>
    private static readonly ConcurrentDictionary<string, int> Downloads = new();

    /// <summary>A test may set this to have the next whole-file request send that many bytes and then
    /// drop the connection, as a network going away mid-body does; it is cleared once used.</summary>
    public static int? DropAfter { get; set; }

    /// <summary>
    /// The services the user has linked in Account.cs (wire names), each with whether its link still
    /// works: a service whose paid time has run out no longer resolves, and the user is asked to
    /// reconnect it.
    /// </summary>
    private static Dictionary<string, bool> Linked(string user) =>
        Account.Store.For(user).Accounts.Values.ToDictionary(a => a.Service, a => a.Ends > DateTimeOffset.UtcNow);

    public static void Map(RouteGroupBuilder v1, WebApplication app)
    {
        v1.MapGet("/sources/feeds", (HttpRequest request) =>
        {
            var (type, id) = TitleOf(request);
            // A feed is named by its add-on's folder, as "alpha" for .../addons/alpha/manifest.json.
            JsonNode Target(string addon) => new JsonObject
            {
                ["feed"] = addon[(addon.LastIndexOf('/') + 1)..], ["url"] = $"{addon}/stream/{type}/{id}.json", ["tokenKind"] = null,
            };
            var own = Account.Store.For(StandIn.UserOf(request)).Preferences.SourcesAddonUrl;
            return Results.Json(new JsonObject
            {
                ["imdbId"] = ImdbId(request),
                ["feeds"] = new JsonArray(own is null ? [] : [Target(AddonBase(own, request))]),
                ["fallback"] = new JsonArray(Addons.Where(a => a.Fallback).Select(a => Target($"{Base(request)}/addons/{a.Feed}")).ToArray()),
            }, Full);
        });

        app.MapGet("/addons/{feed}/manifest.json", (string feed) => Addons.Any(a => a.Feed == feed)
            ? Results.Json(new JsonObject
            {
                ["id"] = $"standin.{feed}", ["version"] = "1.0.0", ["name"] = $"Stand-in {feed}",
                ["types"] = new JsonArray("movie", "series"), ["idPrefixes"] = new JsonArray("tt"),
                ["resources"] = new JsonArray("stream"), ["catalogs"] = new JsonArray(),
            }, Full)
            : Results.NotFound());

        app.MapGet("/addons/{feed}/stream/{type}/{id}.json", (string feed, string type, string id) =>
        {
            var addon = Addons.FirstOrDefault(a => a.Feed == feed);
            if (addon.Feed is null) return Results.NotFound();
            var parts = id.Split(':');
            var known = addon.Fallback || int.Parse(parts[0][2..]) < 900000;
            var name = parts.Length == 3 ? $"Show.{parts[0]}.S{int.Parse(parts[1]):00}E{int.Parse(parts[2]):00}" : $"Feature.{parts[0]}";
            var streams = new JsonArray();
            foreach (var resolution in known ? addon.Resolutions : [])
            {
                var release = $"{name}.{resolution}.WEB-DL.x264-{feed.ToUpperInvariant()}";
                var size = resolution switch { "2160p" => 14.2, "1080p" => 4.4, _ => 1.6 };
                streams.Add(new JsonObject
                {
                    ["name"] = $"{feed}\n{resolution}",
                    ["title"] = $"{release}\n💾 {size} GB",
                    ["infoHash"] = Hash(release),
                    ["fileIdx"] = 0,
                    ["behaviorHints"] = new JsonObject { ["bingeGroup"] = $"{feed}|{resolution}", ["filename"] = release + ".mkv" },
                });
            }
            return Results.Json(new JsonObject { ["streams"] = streams }, Full);
        });

        v1.MapPost("/sources/rank", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var user = StandIn.UserOf(request);
            var linked = Linked(user).Keys.ToList();
            var ceiling = Rank((string)body["maxResolution"] ?? Account.Store.For(user).Preferences.MaxResolution);
            var feeds = body["feeds"]?.AsArray() ?? [];
            var seen = new HashSet<string>();
            var sources = new List<JsonObject>();
            foreach (var feed in feeds.OfType<JsonObject>())
            {
                foreach (var stream in feed["streams"]?.AsArray().OfType<JsonObject>() ?? [])
                {
                    var hash = ((string)stream["infoHash"])?.ToLowerInvariant();
                    if (hash is null || !seen.Add(hash)) continue;
                    sources.Add(Source((string)feed["feed"], hash, stream, linked));
                }
            }
            // Within the quality ceiling first, then cached, then the higher resolution, then the
            // bigger file; ties by hash, so the order doesn't hang on which add-on answered first.
            var ranked = sources
                .OrderBy(s => Rank((string)s["resolution"]) > ceiling)
                .ThenByDescending(s => (bool)s["isInstant"])
                .ThenByDescending(s => Rank((string)s["resolution"]))
                .ThenByDescending(s => (long?)s["sizeBytes"] ?? 0)
                .ThenBy(s => (string)s["infoHash"], StringComparer.Ordinal)
                .ToList();
            if (ranked.Count > 0) ranked[0]["isBest"] = true;
            // The title's pick, while this list still holds it, leads and says so.
            var pick = Library.PickOf(user, (string)body["category"], (int?)body["tmdbId"] ?? 0);
            if (ranked.FirstOrDefault(s => (string)s["infoHash"] == pick?.InfoHash.ToLowerInvariant()) is { } picked)
            {
                ranked.Remove(picked);
                ranked.Insert(0, picked);
                picked["isPick"] = true;
            }
            return Results.Json(new JsonObject
            {
                ["imdbId"] = (string)body["imdbId"],
                ["feeds"] = new JsonArray(feeds.OfType<JsonObject>().Select(f => (JsonNode)new JsonObject { ["feed"] = (string)f["feed"], ["ok"] = (bool?)f["ok"] ?? false }).ToArray()),
                ["pick"] = pick is null ? null : new JsonObject { ["category"] = pick.Category, ["tmdbId"] = pick.TmdbId, ["infoHash"] = pick.InfoHash,
                    ["releaseTitle"] = pick.ReleaseTitle, ["updatedAt"] = pick.UpdatedAt.ToString("O") },
                ["sources"] = new JsonArray(ranked.ToArray<JsonNode>()),
            }, Full);
        });

        v1.MapGet("/sources/recommended", (HttpRequest request) =>
            Results.Json(new JsonObject { ["url"] = $"{Base(request)}/addons/alpha/manifest.json" }, Full));

        v1.MapPut("/sources/{infoHash}/tracks", async (string infoHash, HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            Tracks[infoHash.ToLowerInvariant()] = new JsonObject
            {
                ["audio"] = body["audio"]?.DeepClone() ?? new JsonArray(),
                ["subtitles"] = body["subtitles"]?.DeepClone() ?? new JsonArray(),
            };
            return Results.NoContent();
        });

        v1.MapPost("/playback/resolve", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var service = (string)body["service"];
            var linked = Linked(StandIn.UserOf(request));
            if (service is null || !linked.TryGetValue(service, out var works))
                return StandIn.Error(409, "debrid_not_linked", "Connect a streaming service first");
            if (!works)
                return StandIn.Error(409, "debrid_relink", "Reconnect your streaming service");
            var hash = Regex.Match((string)body["magnet"] ?? "", "btih:([0-9a-fA-F]{40})") is { Success: true } m ? m.Groups[1].Value.ToLowerInvariant() : null;
            if (hash is null) return StandIn.Error(400, "bad_request", "magnet needs an info hash");

            // These two services block server addresses, so the backend reaches them through the
            // user's device: one round to look the hash up, one to add it.
            if (service is "realdebrid" or "alldebrid")
            {
                var answered = (body["relayed"]?.AsArray() ?? []).OfType<JsonObject>().Select(r => (string)r["id"]).ToHashSet();
                var host = service == "realdebrid" ? "https://api.real-debrid.com/rest/1.0" : "https://api.alldebrid.com/v4";
                foreach (var (step, url, method) in new[] { ("check", $"{host}/torrents/instantAvailability/{hash}", "GET"), ("add", $"{host}/torrents/addMagnet", "POST") })
                {
                    var id = $"{step}-{hash[..8]}";
                    if (answered.Contains(id)) continue;
                    var state = State(service, "processing", "", null, null, null, null);
                    state["deviceRequests"] = new JsonArray(new JsonObject
                    {
                        ["id"] = id, ["url"] = url, ["method"] = method,
                        ["headers"] = new JsonObject { ["content-type"] = "application/x-www-form-urlencoded" },
                        ["body"] = method == "POST" ? $"magnet=magnet:?xt=urn:btih:{hash}" : null,
                    });
                    return Results.Json(state, Full);
                }
            }

            var filename = (string)body["fileName"] ?? (Releases.TryGetValue(hash, out var release) ? release + ".mkv" : hash + ".mkv");
            if (!Cached(hash))
            {
                var remoteId = (string)body["remoteId"] ?? $"{service}-{hash[..12]}";
                var polls = Downloads.AddOrUpdate(remoteId, 0, (_, n) => n + 1);
                if (polls < 2) return Results.Json(State(service, "processing", remoteId, polls * 0.5, null, filename, null), Full);
            }
            var stream = $"{Base(request)}/streams/{hash}/{Uri.EscapeDataString(filename)}";
            return Results.Json(State(service, "ready", $"{service}-{hash[..12]}", 1, stream, filename, null), Full);
        });

        // The file a service would host: 64 KiB made from its hash, served in ranges as players ask.
        app.MapGet("/streams/{hash}/{filename}", async (HttpContext context, string hash, string filename) =>
        {
            var bytes = new byte[64 * 1024];
            for (var i = 0; i < bytes.Length; i += 20) SHA1.HashData(Encoding.UTF8.GetBytes($"{hash}:{i}")).AsSpan(0, Math.Min(20, bytes.Length - i)).CopyTo(bytes.AsSpan(i));
            if (DropAfter is { } cut && context.Request.Headers.Range.Count == 0)
            {
                DropAfter = null;
                context.Response.ContentLength = bytes.Length;
                await context.Response.Body.WriteAsync(bytes.AsMemory(0, cut));
                await context.Response.Body.FlushAsync();
                context.Abort();
                return Results.Empty;
            }
            return Results.File(bytes, "video/x-matroska", filename, enableRangeProcessing: true);
        });

        v1.MapGet("/subtitles/feed", (HttpRequest request) =>
        {
            var (type, id) = TitleOf(request);
            return Results.Json(new JsonObject { ["imdbId"] = ImdbId(request), ["url"] = $"{Base(request)}/addons/subs/subtitles/{type}/{id}.json" }, Full);
        });

        // Two releases in three languages each: what a subtitle add-on lists for one title.
        app.MapGet("/addons/subs/subtitles/{type}/{id}.json", (HttpRequest request, string type, string id) =>
        {
            var parts = id.Split(':');
            var name = parts.Length == 3 ? $"Show.{parts[0]}.S{int.Parse(parts[1]):00}E{int.Parse(parts[2]):00}" : $"Feature.{parts[0]}";
            var subtitles = new JsonArray();
            foreach (var release in new[] { $"{name}.1080p.WEB-DL.x264-ALPHA", $"{name}.720p.WEB-DL.x264-GAMMA" })
                foreach (var lang in new[] { "en", "fr", "de" })
                    subtitles.Add(new JsonObject { ["id"] = $"{release}.{lang}", ["url"] = $"{Base(request)}/subs/{release}.{lang}.srt", ["lang"] = lang });
            return Results.Json(new JsonObject { ["subtitles"] = subtitles }, Full);
        });

        app.MapGet("/subs/{name}.srt", (string name) =>
            Results.Text($"1\n00:00:01,000 --> 00:00:04,000\n{name}\n", "application/x-subrip"));

        v1.MapPost("/subtitles/rank", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var languages = (body["languages"]?.AsArray() ?? []).Select(l => ((string)l)?.ToLowerInvariant()).ToList();
            var file = Path.GetFileNameWithoutExtension((string)body["filename"] ?? "");
            var ranked = (body["subtitles"]?.AsArray() ?? []).OfType<JsonObject>()
                .Select(raw =>
                {
                    var id = (string)raw["id"] ?? (string)raw["url"];
                    var language = ((string)raw["lang"] ?? "und").ToLowerInvariant();
                    // The id is the release with the language after it.
                    var release = id.EndsWith("." + language) ? id[..^(language.Length + 1)] : id;
                    return new JsonObject
                    {
                        ["id"] = id, ["language"] = language, ["url"] = (string)raw["url"], ["release"] = release,
                        ["matchesRelease"] = file.Length > 0 && string.Equals(release, file, StringComparison.OrdinalIgnoreCase),
                    };
                })
                .OrderBy(s => languages.IndexOf((string)s["language"]) is var at and >= 0 ? at : int.MaxValue)
                .ThenByDescending(s => (bool)s["matchesRelease"])
                .ToList();
            return Results.Json(new JsonObject { ["subtitles"] = new JsonArray(ranked.ToArray<JsonNode>()) }, Full);
        });
    }

    /// <summary>One ranked version from one add-on stream.</summary>
    private static JsonObject Source(string feed, string hash, JsonObject stream, List<string> linked)
    {
        var title = ((string)stream["title"] ?? "").Split('\n');
        var release = title[0];
        Releases[hash] = release;
        var resolution = Regex.Match(release, @"\b(2160p|1080p|720p)\b").Value switch { "2160p" => "4K", "" => "SD", var r => r };
        var size = title.Skip(1).Select(line => Regex.Match(line, @"([\d.]+) GB")).FirstOrDefault(m => m.Success) is { } gb
            ? (long?)(double.Parse(gb.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 1_073_741_824) : null;
        var cachedOn = Cached(hash) ? linked : [];
        return new JsonObject
        {
            ["id"] = $"{feed}/{hash}", ["provider"] = feed, ["title"] = release, ["quality"] = resolution,
            ["sizeLabel"] = size is { } bytes ? $"{bytes / 1_073_741_824.0:0.0} GB" : "", ["seeders"] = null,
            ["infoHash"] = hash, ["fileIndex"] = (int?)stream["fileIdx"], ["fileName"] = (string)stream["behaviorHints"]?["filename"],
            ["magnet"] = $"magnet:?xt=urn:btih:{hash}", ["cachedOn"] = new JsonArray(cachedOn.Select(s => (JsonNode)s).ToArray()),
            ["resolution"] = resolution, ["hdr"] = null, ["audio"] = null, ["audioCodec"] = null, ["audioSupported"] = null,
            ["languages"] = null, ["tracks"] = Tracks.TryGetValue(hash, out var tracks) ? tracks.DeepClone() : null,
            ["languageMatch"] = null, ["codec"] = null, ["sourceClass"] = null,
            ["group"] = release.Split('-').Last(), ["sizeBytes"] = size,
            ["isInstant"] = cachedOn.Count > 0, ["inSizeBand"] = true, ["isBest"] = false, ["isPick"] = false,
        };
    }

    private static JsonObject State(string service, string status, string remoteId, double? progress, string streamUrl, string filename, string message) => new()
    {
        ["service"] = service, ["status"] = status, ["remoteId"] = remoteId, ["progress"] = progress,
        ["streamUrl"] = streamUrl, ["filename"] = filename, ["message"] = message,
    };

    private static bool Cached(string hash) => Convert.ToInt32(hash[..1], 16) % 2 == 0;

    private static int Rank(string resolution) => resolution switch { "4K" => 3, "1080p" => 2, "720p" => 1, _ => 0 };

    private static string Hash(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// An add-on's address without its manifest file name. A stremio:// link stands for the same
    /// address on the web, and one naming this stand-in's own host and port is served here.
    /// </summary>
    private static string AddonBase(string manifest, HttpRequest request)
    {
        var web = new Uri(Adult.Base(Regex.Replace(manifest, "^stremio://", "https://")));
        return manifest.StartsWith("stremio://", StringComparison.Ordinal) && web.Authority == request.Host.Value
            ? Base(request) + web.AbsolutePath.TrimEnd('/')
            : web.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>Links point back at this stand-in, wherever it listens.</summary>
    private static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>The IMDb id this stand-in gives a TMDB id.</summary>
    private static string ImdbId(HttpRequest request) => $"tt{int.Parse(request.Query["tmdbId"]):0000000}";

    /// <summary>Stremio's type and id for the title the query names: "movie" or "series", and imdb[:season:episode].</summary>
    private static (string Type, string Id) TitleOf(HttpRequest request)
    {
        var id = ImdbId(request);
        return request.Query["category"] == "movies" || !int.TryParse(request.Query["season"], out var season) || !int.TryParse(request.Query["episode"], out var episode)
            ? ("movie", id)
            : ("series", $"{id}:{season}:{episode}");
    }
}
