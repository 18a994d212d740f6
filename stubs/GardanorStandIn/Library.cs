/*
 * Stands in for the backend's per-user library: favourites (with what is new and unseen), watch
 * later with its order, tonight's picks drawn from both, watch progress, continue watching with the
 * items the user hid, and per-title version picks. Each reply is computed from the user's state and
 * the catalogue in Catalog.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace GardanorStandIn;

public static class Library
{
    public sealed record Favorite(string Category, int TmdbId, DateTimeOffset AddedAt);

    public sealed record Later(string Id, string Category, int TmdbId, int? Season, int? Episode, DateTimeOffset AddedAt);

    public sealed record Progress(string Category, int TmdbId, int Season, int Episode, int PositionSeconds, int? DurationSeconds, DateTimeOffset UpdatedAt)
    {
        /// <summary>Finished once 90% is watched.</summary>
        public bool Completed => DurationSeconds is > 0 && PositionSeconds >= DurationSeconds * 0.9;
    }

    /// <summary>A FavoriteItem as the client reads it.</summary>
    private sealed record FavoriteRow(string Category, int TmdbId, string Title, string Status, string Reason, int? Season, int? Episode,
        string EpisodeName, string AirDate, int PositionSeconds, int? DurationSeconds, bool Unseen, string AddedAt);

    public sealed record Pick(string Category, int TmdbId, string InfoHash, string ReleaseTitle, DateTimeOffset UpdatedAt);

    public sealed class State
    {
        public List<Favorite> Favorites { get; } = [];
        public List<Later> WatchLater { get; } = [];
        public List<Progress> Progress { get; } = [];
        public HashSet<(string, int)> Hidden { get; } = [];
        public Dictionary<(string, int), Pick> Picks { get; } = [];
        /// <summary>When the user last looked at what is new in Favourites.</summary>
        public DateTimeOffset SeenAt { get; set; } = DateTimeOffset.MinValue;
    }

    public static readonly ConcurrentDictionary<string, State> Store = new();

    /// <summary>The user's version pick for a title, or null (read by the sources routes too).</summary>
    public static Pick PickOf(string user, string category, int tmdbId)
    {
        var state = Store.For(user);
        lock (state) return state.Picks.GetValueOrDefault((category, tmdbId));
    }

    public static void Map(RouteGroupBuilder v1)
    {
        v1.MapGet("/library", (HttpRequest request) => Locked(request, state => StandIn.Reply(LibraryOf(state))));

        v1.MapPut("/favorites", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Target(body) is not var (category, tmdbId)) return StandIn.Error(404, "not_found", "No such title");
            return Locked(request, state =>
            {
                if (!state.Favorites.Any(f => f.Category == category && f.TmdbId == tmdbId))
                    state.Favorites.Insert(0, new Favorite(category, tmdbId, DateTimeOffset.UtcNow));
                return Results.NoContent();
            });
        });

        v1.MapDelete("/favorites", (HttpRequest request, string category, int tmdbId) => Locked(request, state =>
        {
            state.Favorites.RemoveAll(f => f.Category == category && f.TmdbId == tmdbId);
            return Results.NoContent();
        }));

        v1.MapPut("/favorites/seen", (HttpRequest request) => Locked(request, state =>
        {
            state.SeenAt = DateTimeOffset.UtcNow;
            return Results.NoContent();
        }));

        v1.MapPut("/watch-later", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Target(body) is not var (category, tmdbId)) return StandIn.Error(404, "not_found", "No such title");
            int? season = Int(body["season"]), episode = Int(body["episode"]);
            if (episode is not null && season is null) return StandIn.Error(400, "bad_request", "An episode needs its season");
            if (season is not null && Catalog.Find(category, tmdbId).Seasons.All(s => s.SeasonNumber != season))
                return StandIn.Error(404, "not_found", "No such season");
            return Locked(request, state =>
            {
                // Adding what is already there keeps its place and id.
                var item = state.WatchLater.FirstOrDefault(l => l.Category == category && l.TmdbId == tmdbId && l.Season == season && l.Episode == episode);
                if (item is null) state.WatchLater.Add(item = new Later(Guid.NewGuid().ToString("N")[..12], category, tmdbId, season, episode, DateTimeOffset.UtcNow));
                return StandIn.Reply(LaterJson(state, item));
            });
        });

        v1.MapDelete("/watch-later/{id}", (HttpRequest request, string id) => Locked(request, state =>
            state.WatchLater.RemoveAll(l => l.Id == id) > 0 ? Results.NoContent() : StandIn.Error(404, "not_found", "Not in Watch later")));

        v1.MapPut("/watch-later/order", async (HttpRequest request) =>
        {
            var ids = ((await StandIn.BodyAsync(request))["ids"] as JsonArray)?.Select(n => n?.GetValue<string>()).ToList();
            if (ids is null) return StandIn.Error(400, "bad_request", "ids is required");
            return Locked(request, state =>
            {
                // The named items go first in the order given; the rest keep theirs after them.
                var place = ids.Distinct().Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
                var ordered = state.WatchLater.OrderBy(l => place.GetValueOrDefault(l.Id, int.MaxValue)).ToList();
                state.WatchLater.Clear();
                state.WatchLater.AddRange(ordered);
                return Results.NoContent();
            });
        });

        v1.MapGet("/progress", (HttpRequest request, string category, int? tmdbId, int? limit) => Locked(request, state =>
        {
            IEnumerable<Progress> rows = state.Progress.OrderByDescending(p => p.UpdatedAt);
            // A title asks for all its rows; no filter gives the cross-device list, one row per title.
            rows = category is not null && tmdbId is not null
                ? rows.Where(p => p.Category == category && p.TmdbId == tmdbId)
                : rows.Where(p => category is null || p.Category == category).DistinctBy(p => (p.Category, p.TmdbId)).Take(20);
            return StandIn.Reply(rows.Take(limit ?? int.MaxValue).Select(ProgressJson));
        }));

        v1.MapPut("/progress", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Target(body) is not var (category, tmdbId)) return StandIn.Error(404, "not_found", "No such title");
            if (body["positionSeconds"] is not JsonValue position) return StandIn.Error(400, "bad_request", "positionSeconds is required");
            var duration = body["durationSeconds"]?.GetValue<double>();
            var row = new Progress(category, tmdbId, Int(body["season"]) ?? 0, Int(body["episode"]) ?? 0,
                (int)position.GetValue<double>(), duration is null ? null : (int)duration, DateTimeOffset.UtcNow);
            return Locked(request, state =>
            {
                state.Progress.RemoveAll(p => p.Category == category && p.TmdbId == tmdbId && p.Season == row.Season && p.Episode == row.Episode);
                state.Progress.Add(row);
                // Watching again brings a hidden title back to Continue watching.
                state.Hidden.Remove((category, tmdbId));
                return StandIn.Reply(ProgressJson(row));
            });
        });

        v1.MapDelete("/progress", (HttpRequest request, string category, int tmdbId, int? season, int? episode) => Locked(request, state =>
        {
            state.Progress.RemoveAll(p => p.Category == category && p.TmdbId == tmdbId
                && (season is null || p.Season == season) && (episode is null || p.Episode == episode));
            return Results.NoContent();
        }));

        v1.MapGet("/home/continue", (HttpRequest request) => Locked(request, state => StandIn.Reply(
            state.Progress.OrderByDescending(p => p.UpdatedAt).DistinctBy(p => (p.Category, p.TmdbId))
                .Where(p => !state.Hidden.Contains((p.Category, p.TmdbId)))
                .Select(ContinueJson).Where(c => c is not null))));

        v1.MapPut("/home/continue/hidden", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Target(body) is not var (category, tmdbId)) return StandIn.Error(404, "not_found", "No such title");
            return Locked(request, state => { state.Hidden.Add((category, tmdbId)); return Results.NoContent(); });
        });

        v1.MapDelete("/home/continue/hidden", (HttpRequest request, string category, int tmdbId) =>
            Locked(request, state => { state.Hidden.Remove((category, tmdbId)); return Results.NoContent(); }));

        v1.MapPut("/picks/{category}/{tmdbId:int}", async (HttpRequest request, string category, int tmdbId) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Catalog.Find(category, tmdbId) is null) return StandIn.Error(404, "not_found", "No such title");
            if (body["infoHash"]?.GetValue<string>() is not { Length: > 0 } hash) return StandIn.Error(400, "bad_request", "infoHash is required");
            var pick = new Pick(category, tmdbId, hash, body["releaseTitle"]?.GetValue<string>() ?? "", DateTimeOffset.UtcNow);
            return Locked(request, state =>
            {
                state.Picks[(category, tmdbId)] = pick;
                return StandIn.Reply(new { category, tmdbId, infoHash = pick.InfoHash, releaseTitle = pick.ReleaseTitle, updatedAt = pick.UpdatedAt.ToString("O") });
            });
        });

        v1.MapDelete("/picks/{category}/{tmdbId:int}", (HttpRequest request, string category, int tmdbId) =>
            Locked(request, state => { state.Picks.Remove((category, tmdbId)); return Results.NoContent(); }));
    }

    /// <summary>Runs one request's work on the user's state, one request at a time.</summary>
    private static IResult Locked(HttpRequest request, Func<State, IResult> work)
    {
        var state = Store.For(StandIn.UserOf(request));
        lock (state) return work(state);
    }

    private static object LibraryOf(State state)
    {
        var favorites = state.Favorites.Select(f => FavoriteJson(state, f)).ToList();
        var watchLater = state.WatchLater.Select(l => LaterJson(state, l)).ToList();
        // Tonight: the head of the queue, then favourites with something new or next to watch.
        var tonight = state.WatchLater.Take(2).Select(l => TonightOf(state, l))
            .Concat(favorites.Where(f => f.Reason is "new_episode" or "new_season" or "next" or "continue")
                .Where(f => !state.WatchLater.Take(2).Any(l => l.Category == f.Category && l.TmdbId == f.TmdbId)).Take(2).Select(f => (object)new
            {
                category = f.Category, tmdbId = f.TmdbId, title = f.Title, season = f.Season, episode = f.Episode, episodeName = f.EpisodeName,
                runtimeMinutes = Catalog.Find(f.Category, f.TmdbId).RuntimeMinutes,
                from = "favorites",
                chip = f.Reason is "new_episode" or "new_season" ? f.Reason : "next_up",
            }))
            .ToList();
        return new { watchLater, favorites, tonight, unseen = favorites.Count(f => f.Unseen) };
    }

    private static object TonightOf(State state, Later l)
    {
        var t = Catalog.Find(l.Category, l.TmdbId);
        var watched = state.Progress.Any(p => p.Category == l.Category && p.TmdbId == l.TmdbId);
        return new
        {
            category = l.Category, tmdbId = l.TmdbId, title = t.Title, season = l.Season, episode = l.Episode,
            episodeName = EpisodeOf(t, l.Season, l.Episode)?.Name,
            runtimeMinutes = EpisodeOf(t, l.Season, l.Episode)?.RuntimeMinutes ?? t.RuntimeMinutes,
            from = "watch_later",
            chip = watched ? "next_up" : "in_queue",
        };
    }

    /// <summary>A favourite with what to do about it now: start, continue, the next or a new episode, or wait.</summary>
    private static FavoriteRow FavoriteJson(State state, Favorite f)
    {
        var t = Catalog.Find(f.Category, f.TmdbId);
        var rows = state.Progress.Where(p => p.Category == f.Category && p.TmdbId == f.TmdbId).OrderByDescending(p => p.UpdatedAt).ToList();
        var latest = rows.FirstOrDefault();
        string status, reason;
        Catalog.Episode next = null;
        int? season = null;
        if (t.Seasons.Count == 0)
        {
            (status, reason) = !Catalog.Aired(t.ReleaseDate) ? ("upcoming", "release")
                : latest is null ? ("ready", "start")
                : latest.Completed ? ("done", "watched") : ("ready", "continue");
        }
        else
        {
            var episodes = t.Seasons.SelectMany(s => s.Episodes.Select(e => (s.SeasonNumber, e))).ToList();
            var at = latest is null ? -1 : episodes.FindIndex(x => x.SeasonNumber == latest.Season && x.e.EpisodeNumber == latest.Episode);
            if (latest is not null && !latest.Completed && at >= 0) { (season, next) = episodes[at]; (status, reason) = ("ready", "continue"); }
            else if (at + 1 < episodes.Count)
            {
                (season, next) = episodes[at + 1];
                var isNew = at >= 0 && string.CompareOrdinal(next.AirDate, DateTime.UtcNow.AddDays(-14).ToString("yyyy-MM-dd")) >= 0;
                (status, reason) = !Catalog.Aired(next.AirDate) ? ("upcoming", "returning")
                    : at < 0 ? ("ready", "start")
                    : isNew ? ("ready", next.EpisodeNumber == 1 ? "new_season" : "new_episode") : ("ready", "next");
            }
            else (status, reason) = ("done", "finished");
        }
        // Unseen: an episode (or the film) out in the last two weeks, since the user last looked.
        var fresh = t.LatestAired;
        var unseen = string.CompareOrdinal(fresh, DateTime.UtcNow.AddDays(-14).ToString("yyyy-MM-dd")) >= 0
            && DateTimeOffset.Parse(fresh) > state.SeenAt.Date && status != "done";
        var resume = next is null ? latest : rows.FirstOrDefault(p => p.Season == season && p.Episode == next.EpisodeNumber);
        return new FavoriteRow(f.Category, f.TmdbId, t.Title, status, reason, season, next?.EpisodeNumber, next?.Name, next?.AirDate ?? t.ReleaseDate,
            resume is { Completed: false } ? resume.PositionSeconds : 0, resume?.DurationSeconds, unseen, f.AddedAt.ToString("O"));
    }

    private static object LaterJson(State state, Later l)
    {
        var t = Catalog.Find(l.Category, l.TmdbId);
        var episode = EpisodeOf(t, l.Season, l.Episode);
        var rows = state.Progress.Where(p => p.Category == l.Category && p.TmdbId == l.TmdbId).ToList();
        var resume = rows.FirstOrDefault(p => p.Season == (l.Season ?? 0) && p.Episode == (l.Episode ?? 0) && !p.Completed);
        var inScope = t.Seasons.Where(s => l.Season is null || s.SeasonNumber == l.Season).ToList();
        return new
        {
            id = l.Id,
            category = l.Category,
            tmdbId = l.TmdbId,
            kind = l.Episode is not null ? "episode" : l.Season is not null ? "season" : "title",
            season = l.Season,
            episode = l.Episode,
            title = t.Title,
            subtitle = episode is not null ? $"S{l.Season} · E{l.Episode} · {episode.Name}" : l.Season is not null ? $"Season {l.Season}" : null,
            runtimeMinutes = episode?.RuntimeMinutes ?? t.RuntimeMinutes,
            episodeCount = l.Episode is null && inScope.Count > 0 ? inScope.Sum(s => s.Episodes.Count) : (int?)null,
            watchedEpisodes = l.Episode is null && inScope.Count > 0
                ? rows.Count(p => p.Completed && inScope.Any(s => s.SeasonNumber == p.Season)) : (int?)null,
            positionSeconds = resume?.PositionSeconds ?? 0,
            durationSeconds = resume?.DurationSeconds,
            addedAt = l.AddedAt.ToString("O"),
        };
    }

    /// <summary>A Continue watching card: where the user stopped, or the next episode once one is finished.</summary>
    private static object ContinueJson(Progress p)
    {
        var t = Catalog.Find(p.Category, p.TmdbId);
        if (t is null) return null;
        var season = p.Season;
        var episode = EpisodeOf(t, p.Season, p.Episode);
        if (p.Completed)
        {
            var episodes = t.Seasons.SelectMany(s => s.Episodes.Select(e => (s.SeasonNumber, e))).ToList();
            var at = episodes.FindIndex(x => x.SeasonNumber == p.Season && x.e == episode);
            if (at < 0 || at + 1 >= episodes.Count || !Catalog.Aired(episodes[at + 1].e.AirDate)) return null;
            (season, episode) = episodes[at + 1];
        }
        return new
        {
            category = p.Category,
            tmdbId = p.TmdbId,
            title = t.Title,
            season,
            episode = episode?.EpisodeNumber ?? 0,
            episodeName = episode?.Name,
            positionSeconds = p.Completed ? 0 : p.PositionSeconds,
            durationSeconds = p.Completed ? episode?.RuntimeMinutes * 60 : p.DurationSeconds,
            state = p.Completed ? "next_episode" : "in_progress",
            updatedAt = p.UpdatedAt.ToString("O"),
        };
    }

    private static object ProgressJson(Progress p) => new
    {
        category = p.Category,
        tmdbId = p.TmdbId,
        season = p.Season,
        episode = p.Episode,
        positionSeconds = p.PositionSeconds,
        durationSeconds = p.DurationSeconds,
        completed = p.Completed,
        updatedAt = p.UpdatedAt.ToString("O"),
    };

    private static Catalog.Episode EpisodeOf(Catalog.Entry t, int? season, int? episode) =>
        t.Seasons.FirstOrDefault(s => s.SeasonNumber == season)?.Episodes.FirstOrDefault(e => e.EpisodeNumber == episode);

    /// <summary>The catalogue title a body names by category and tmdbId, or null when there is none.</summary>
    private static (string, int)? Target(JsonObject body)
    {
        var category = body["category"] is JsonValue c && c.TryGetValue<string>(out var text) ? text : null;
        return Int(body["tmdbId"]) is { } id && Catalog.Find(category, id) is not null ? (category, id) : null;
    }

    private static int? Int(JsonNode node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : null;
}
