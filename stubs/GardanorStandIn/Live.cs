/*
 * Stands in for the backend's Live TV playlists (/v1/live/playlists: the list, add, update,
 * remove, the stored source, and per-channel favourite and watched marks) and for the TV
 * providers the client reads itself: an M3U playlist, an Xtream portal (player_api.php with an
 * active account, an expired one and a refused login; get.php; live streams; short EPG) and an
 * XMLTV guide. Everything a provider serves is built from the small channel list below and the
 * current time, with links to the request's own host.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;

namespace GardanorStandIn;

public static class Live
{
    /// <summary>One user's playlists and their marks.</summary>
    public sealed class LiveState
    {
        public readonly List<Playlist> Playlists = [];
        /// <summary>Marks by playlist id, then channel id.</summary>
        public readonly Dictionary<string, Dictionary<string, (bool Favorite, string WatchedAt)>> Marks = [];
    }

    public sealed class Playlist
    {
        public required string Id;
        public required string Name;
        public required JsonObject Source;
        public string GuideUrl;
        public int ChannelCount;
        public bool HasGuide;
        public string ExpiresAt;
        public required string CreatedAt;
    }

    private static readonly ConcurrentDictionary<string, LiveState> Store = new();

    /// <summary>The channels every provider here serves: name, group, guide id.</summary>
    private static readonly (string Name, string Group, string GuideId)[] Channels =
    [
        ("UK: BBC One HD", "UK | General", "bbcone.uk"),
        ("UK: BBC One SD", "UK | General", "bbcone.uk"),
        ("UK: Sky Sports Main Event FHD", "UK | Sports", "skysportsmain.uk"),
        ("UK: Sky Sports Main Event HD 50fps", "UK | Sports", "skysportsmain.uk"),
        ("FR: France 24", "FR | News", "france24.fr"),
        ("DE: Kino Klassik HD", "DE | Movies", "kinoklassik.de"),
        ("US: Cartoon Club", "US | Kids", "cartoonclub.us"),
        ("PPV 01: Title Fight Night", "Events", null),
        ("PPV 02", "Events", null),
    ];

    /// <summary>Portal logins: an active one, one that ran out, and one with more channels than a whole guide is read for.</summary>
    private static readonly Dictionary<string, (string Password, bool Active, int Streams)> Accounts = new()
    {
        ["viewer"] = ("secret", true, Channels.Length),
        ["lapsed"] = ("secret", false, Channels.Length),
        ["crowd"] = ("secret", true, 3001),
    };

    public static void Map(RouteGroupBuilder v1)
    {
        var playlists = v1.MapGroup("/live/playlists");

        playlists.MapGet("", (HttpRequest request) =>
        {
            var state = Store.For(StandIn.UserOf(request));
            lock (state) return StandIn.Reply(state.Playlists.Select(Summary).ToList());
        });

        playlists.MapPost("", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (body["source"] is not JsonObject source) return StandIn.Error(400, "bad_request", "A source is needed");
            // A login on this stand-in's portal is checked the way the backend checks one.
            if ((string)source["kind"] == "xtream" && Accounts.TryGetValue((string)source["username"] ?? "", out var account))
            {
                if (account.Password != (string)source["password"]) return StandIn.Error(422, "bad_request", "Wrong login", "wrong_login");
                if (!account.Active) return StandIn.Error(422, "bad_request", "Login expired", "expired");
            }
            var check = body["checked"] as JsonObject;
            if ((int?)check?["channelCount"] is null or 0) return StandIn.Error(422, "bad_request", "No channels", "no_channels");
            var playlist = new Playlist
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Name = (string)body["name"] ?? NameOf(source),
                Source = (JsonObject)source.DeepClone(),
                GuideUrl = (string)body["guideUrl"],
                CreatedAt = DateTimeOffset.UtcNow.ToString("o"),
            };
            Apply(playlist, check);
            var state = Store.For(StandIn.UserOf(request));
            lock (state) state.Playlists.Add(playlist);
            return StandIn.Reply(Summary(playlist), 201);
        });

        playlists.MapMethods("/{id}", ["PATCH"], async (HttpRequest request, string id) =>
        {
            var body = await StandIn.BodyAsync(request);
            var state = Store.For(StandIn.UserOf(request));
            lock (state)
            {
                if (state.Playlists.Find(p => p.Id == id) is not { } playlist) return NotFound();
                if ((string)body["name"] is { Length: > 0 } name) playlist.Name = name;
                if (body["source"] is JsonObject source) playlist.Source = (JsonObject)source.DeepClone();
                if (body["guideUrl"] is JsonValue guide) playlist.GuideUrl = (string)guide;
                Apply(playlist, body["checked"] as JsonObject);
                return StandIn.Reply(Summary(playlist));
            }
        });

        playlists.MapDelete("/{id}", (HttpRequest request, string id) =>
        {
            var state = Store.For(StandIn.UserOf(request));
            lock (state)
            {
                if (state.Playlists.RemoveAll(p => p.Id == id) == 0) return NotFound();
                state.Marks.Remove(id);
                return Results.NoContent();
            }
        });

        playlists.MapGet("/{id}/source", (HttpRequest request, string id) =>
        {
            var state = Store.For(StandIn.UserOf(request));
            lock (state)
            {
                if (state.Playlists.Find(p => p.Id == id) is not { } playlist) return NotFound();
                return StandIn.Reply(new { source = playlist.Source, guideUrl = playlist.GuideUrl });
            }
        });

        playlists.MapGet("/{id}/marks", (HttpRequest request, string id) =>
        {
            var state = Store.For(StandIn.UserOf(request));
            lock (state)
            {
                if (state.Playlists.All(p => p.Id != id)) return NotFound();
                return StandIn.Reply(state.Marks.GetValueOrDefault(id, []).Select(m => new
                {
                    channelId = m.Key, favorite = m.Value.Favorite, watchedAt = m.Value.WatchedAt,
                }).ToList());
            }
        });

        playlists.MapPut("/{id}/channels/{channelId}/favorite", async (HttpRequest request, string id, string channelId) =>
        {
            var favorite = (bool?)(await StandIn.BodyAsync(request))["favorite"] ?? false;
            return Mark(request, id, channelId, m => (favorite, m.WatchedAt));
        });

        playlists.MapPost("/{id}/channels/{channelId}/watched", (HttpRequest request, string id, string channelId) =>
            Mark(request, id, channelId, m => (m.Favorite, DateTimeOffset.UtcNow.ToString("o"))));
    }

    /// <summary>What a TV provider serves, outside /v1: no backend sign-in, only the portal's own login.</summary>
    public static void Map(WebApplication app)
    {
        app.MapGet("/live/playlist.m3u", (HttpRequest request) =>
            Results.Text(M3u(request, Channels.Length, i => $"{Host(request)}/live/stream/{i}.m3u8"), "audio/x-mpegurl"));

        // A playlist file with no channels in it.
        app.MapGet("/live/empty.m3u", () => Results.Text("#EXTM3U\n", "audio/x-mpegurl"));

        app.MapGet("/live/guide.xml", () => Results.Text(Xmltv(), "application/xml"));

        // Any name, listed or not, gets the same playlist with no segments, so nothing ever plays,
        // unlike a real live stream, whose playlist keeps listing video segments.
        app.MapGet("/live/stream/{name}", (string name) => Stream());
        app.MapGet("/live/{username}/{password}/{name}", (string username, string password, string name) =>
            Login(username, password) is null ? Results.StatusCode(401) : Stream());

        app.MapGet("/get.php", (HttpRequest request) => Login(request.Query["username"], request.Query["password"]) is { } account
            ? Results.Text(M3u(request, account.Streams, i => StreamLink(request, i)), "audio/x-mpegurl")
            : Results.StatusCode(401));

        app.MapGet("/xmltv.php", (HttpRequest request) => Login(request.Query["username"], request.Query["password"]) is null
            ? Results.StatusCode(401)
            : Results.Text(Xmltv(), "application/xml"));

        app.MapGet("/player_api.php", (HttpRequest request) =>
        {
            // A login the portal doesn't know is turned away.
            if (Login(request.Query["username"], request.Query["password"]) is not { } account) return Results.StatusCode(401);
            var now = DateTimeOffset.UtcNow;
            var groups = Channels.Select(c => c.Group).Append("Extra").Distinct().ToList();
            switch ((string)request.Query["action"])
            {
                case null:
                    return Results.Json(new
                    {
                        user_info = new
                        {
                            auth = 1,
                            username = (string)request.Query["username"],
                            status = account.Active ? "Active" : "Expired",
                            exp_date = (account.Active ? now.AddDays(30) : now.AddDays(-1)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                        },
                        server_info = new { url = request.Host.Host, port = request.Host.Port?.ToString(CultureInfo.InvariantCulture) },
                    });
                case "get_live_categories":
                    return Results.Json(groups.Select((group, i) => new { category_id = (i + 1).ToString(CultureInfo.InvariantCulture), category_name = group }));
                case "get_live_streams":
                    return Results.Json(Enumerable.Range(0, account.Streams).Select(i =>
                    {
                        var (name, group, guideId) = ChannelAt(i);
                        return new
                        {
                            num = i + 1,
                            name,
                            stream_id = 100 + i,
                            epg_channel_id = guideId,
                            category_id = (groups.IndexOf(group) + 1).ToString(CultureInfo.InvariantCulture),
                        };
                    }));
                case "get_short_epg":
                    var index = int.TryParse(request.Query["stream_id"], out var id) ? id - 100 : -1;
                    var limit = int.TryParse(request.Query["limit"], out var l) ? l : 4;
                    if (index < 0 || index >= account.Streams) return Results.Json(new { epg_listings = Array.Empty<object>() });
                    return Results.Json(new
                    {
                        epg_listings = Schedule(index, now).Take(limit).Select(p => new
                        {
                            title = Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Title)),
                            description = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{p.Title} on {ChannelAt(index).Name}")),
                            start_timestamp = p.Start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                            stop_timestamp = p.End.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                        }),
                    });
                default:
                    return Results.Json(Array.Empty<object>());
            }
        });
    }

    private static IResult NotFound() => StandIn.Error(404, "not_found", "No such playlist");

    private static IResult Mark(HttpRequest request, string id, string channel,
        Func<(bool Favorite, string WatchedAt), (bool Favorite, string WatchedAt)> change)
    {
        var state = Store.For(StandIn.UserOf(request));
        lock (state)
        {
            if (state.Playlists.All(p => p.Id != id)) return NotFound();
            if (!state.Marks.TryGetValue(id, out var marks)) state.Marks[id] = marks = [];
            marks[channel] = change(marks.GetValueOrDefault(channel));
            return Results.NoContent();
        }
    }

    private static void Apply(Playlist playlist, JsonObject check)
    {
        if (check is null) return;
        playlist.ChannelCount = (int?)check["channelCount"] ?? playlist.ChannelCount;
        playlist.HasGuide = (bool?)check["hasGuide"] ?? playlist.HasGuide;
        playlist.ExpiresAt = (string)check["expiresAt"];
    }

    /// <summary>The list's summary: a playlist never hands its login back here.</summary>
    private static object Summary(Playlist p) => new
    {
        id = p.Id,
        name = p.Name,
        kind = (string)p.Source["kind"] ?? "m3u",
        hasGuide = p.HasGuide,
        channelCount = p.ChannelCount,
        expiresAt = p.ExpiresAt,
        createdAt = p.CreatedAt,
    };

    /// <summary>A playlist with no name given is called after its provider's host.</summary>
    private static string NameOf(JsonObject source) =>
        Uri.TryCreate((string)source["server"] ?? (string)source["url"] ?? "", UriKind.Absolute, out var uri) ? uri.Host : "My playlist";

    private static (string Password, bool Active, int Streams)? Login(string username, string password) =>
        Accounts.TryGetValue(username ?? "", out var account) && account.Password == password ? account : null;

    private static string Host(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string StreamLink(HttpRequest request, int i) =>
        $"{Host(request)}/live/{Uri.EscapeDataString(request.Query["username"])}/{Uri.EscapeDataString(request.Query["password"])}/{100 + i}.m3u8";

    /// <summary>The listed channels, then numbered extras for a portal with more.</summary>
    private static (string Name, string Group, string GuideId) ChannelAt(int i) =>
        i < Channels.Length ? Channels[i] : ($"Extra {i + 1}", "Extra", null);

    private static string M3u(HttpRequest request, int count, Func<int, string> link)
    {
        var text = new StringBuilder($"#EXTM3U url-tvg=\"{Host(request)}/live/guide.xml\"\n");
        for (var i = 0; i < count; i++)
        {
            var (name, group, guideId) = ChannelAt(i);
            text.Append($"#EXTINF:-1 tvg-id=\"{guideId}\" tvg-chno=\"{i + 1}\" group-title=\"{group}\",{name}\n");
            text.Append(link(i)).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// A channel's programmes around now, each an hour long: sport began ten minutes ago (just
    /// started), everything else forty minutes ago.
    /// </summary>
    private static IEnumerable<(DateTimeOffset Start, DateTimeOffset End, string Title)> Schedule(int index, DateTimeOffset now)
    {
        var (name, group, _) = ChannelAt(index);
        var first = now.AddMinutes(group.Contains("Sports") ? -10 : -40);
        // Guides count in whole seconds.
        first = first.AddTicks(-(first.Ticks % TimeSpan.TicksPerSecond));
        var show = name[(name.IndexOf(':') + 1)..].Trim();
        for (var n = 0; n < 6; n++)
            yield return (first.AddHours(n), first.AddHours(n + 1), n == 0 ? $"{show} Live" : $"{show} Part {n + 1}");
    }

    private static string Xmltv()
    {
        var now = DateTimeOffset.UtcNow;
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv>\n");
        var listed = Enumerable.Range(0, Channels.Length).Where(i => Channels[i].GuideId is not null)
            .DistinctBy(i => Channels[i].GuideId).ToList();
        foreach (var i in listed)
            xml.Append($"<channel id=\"{Channels[i].GuideId}\"><display-name>{SecurityElement.Escape(Channels[i].Name)}</display-name></channel>\n");
        foreach (var i in listed)
            foreach (var (start, end, title) in Schedule(i, now))
                xml.Append($"<programme start=\"{start:yyyyMMddHHmmss} +0000\" stop=\"{end:yyyyMMddHHmmss} +0000\" channel=\"{Channels[i].GuideId}\">"
                    + $"<title>{SecurityElement.Escape(title)}</title></programme>\n");
        return xml.Append("</tv>\n").ToString();
    }

    /// <summary>A live stream's HLS playlist: an open window with no segments yet.</summary>
    private static IResult Stream() =>
        Results.Text("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:6\n#EXT-X-MEDIA-SEQUENCE:0\n", "application/vnd.apple.mpegurl");
}
