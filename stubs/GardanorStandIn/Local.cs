/*
 * Stands in for the backend's Your files routes: folders on a computer (/v1/local-folders,
 * /v1/local-files), network drives (/v1/nas, /v1/nas-downloads) and links added to a streaming
 * service (/v1/collection). File names are matched against the catalogue's titles, by name, or also
 * by "AI" when the user's preferences allow it. A drive signs in with an authenticator code, has
 * folders to browse and saves downloads that progress with time; a magnet becomes an item whose
 * files can be matched, played and removed. Stream links point at this stand-in's own host, which
 * serves them under /local-streams.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GardanorStandIn;

public static class Local
{
    public sealed record Match(string Category, int TmdbId, int? Season, int? Episode, string Title, string PosterUrl, string By);

    public sealed class File
    {
        public string Id { get; set; }
        public int FileId { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public Match Match { get; set; }
    }

    public sealed record NasPlace(string Id, string Path);

    public sealed class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>A drive folder's path on the drive; a computer folder's name, all the backend is told of it.</summary>
        public string Path { get; set; }
        public string DeviceId { get; set; }
        public NasPlace Nas { get; set; }
        public List<File> Files { get; set; } = [];
    }

    public sealed class Drive
    {
        public string Id { get; set; }
        public string Brand { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Username { get; set; }
        public bool CanSave { get; set; }
        public bool PlaysInBrowser { get; set; }
        public string MoviesFolder { get; set; }
        public string ShowsFolder { get; set; }
        /// <summary>The drive's own folders and files, by path from its root.</summary>
        internal SortedSet<string> Dirs { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, long> Stored { get; } = new(StringComparer.Ordinal);
    }

    public sealed class Download
    {
        public string Id { get; set; }
        public string DriveId { get; set; }
        public string DriveName { get; set; }
        public string Title { get; set; }
        public string Destination { get; set; }
        public string Status { get; set; }
        public double? Progress { get; set; }
        public string CreatedAt { get; set; }
        internal DateTimeOffset Started { get; init; }
    }

    public sealed class Item
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Magnet { get; set; }
        public string InfoHash { get; set; }
        public string Origin { get; set; } = "manual";
        public string Service { get; set; }
        public string RemoteId { get; set; }
        public string RemoteStatus { get; set; } = "downloaded";
        public double? RemoteProgress { get; set; } = 1;
        public string LastSyncedAt { get; set; }
        public string Status { get; set; } = "ready";
        public List<File> Files { get; set; } = [];
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
    }

    sealed class State
    {
        public readonly object Gate = new();
        public readonly List<Folder> Folders = [];
        public readonly List<Drive> Drives = [];
        public readonly List<Download> Downloads = [];
        public readonly List<Item> Items = [];
    }

    static readonly ConcurrentDictionary<string, State> Users = new();

    /// <summary>Nulls are written, since the client's records require those keys.</summary>
    static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    static IResult Reply(object value, int status = 200) => Results.Json(value, Wire, statusCode: status);

    static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>A magnet's btih as 40 lowercase hex digits: 40 hex digits as they are, 32 base32 ones (RFC 4648) read as the same 20 bytes.</summary>
    static string Hex(string btih)
    {
        if (btih.Length == 40) return btih.ToLowerInvariant();
        var bytes = new byte[20];
        int bits = 0, buffer = 0, at = 0;
        foreach (var c in btih.ToUpperInvariant())
        {
            buffer = buffer << 5 | (c >= 'A' ? c - 'A' : c - '2' + 26);
            if ((bits += 5) >= 8) bytes[at++] = (byte)(buffer >> (bits -= 8));
        }
        return Convert.ToHexStringLower(bytes);
    }

    static string Now => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// The code the drive's authenticator app shows for this login, written to the console where a
    /// person reads it; tests read it here.
    /// </summary>
    public static string CodeFor(string address, string username) =>
        (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(address.Trim().ToLowerInvariant() + "|" + username))) % 1_000_000).ToString("D6");

    static readonly Regex EpisodeMark = new(@"\bS(\d{1,2}) ?E(\d{1,3})\b|\b(\d{1,2})x(\d{2,3})\b", RegexOptions.IgnoreCase);

    static string Words(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();

    /// <summary>
    /// By name, a file is a title when its name opens with the title and then a year (movies) or an
    /// episode mark (shows). With AI allowed, the title anywhere in its path is enough.
    /// </summary>
    static Match MatchOf(string path, bool ai)
    {
        var leaf = path.Split('/')[^1];
        var name = Words(System.IO.Path.GetFileNameWithoutExtension(leaf));
        var whole = " " + Words(path) + " ";
        var mark = EpisodeMark.Match(leaf);
        foreach (var title in Catalog.Titles)
        {
            var words = Words(title.Title);
            var show = title.Category != "movies";
            var rest = name.StartsWith(words + " ", StringComparison.Ordinal) ? name[words.Length..] : null;
            var byName = rest != null && (show ? mark.Success : Regex.IsMatch(rest, @"^ (19|20)\d\d\b"));
            if (!byName && !(ai && whole.Contains(" " + words + " ", StringComparison.Ordinal))) continue;
            int? season = null, episode = null;
            if (show && mark.Success)
            {
                season = int.Parse(mark.Groups[1].Success ? mark.Groups[1].Value : mark.Groups[3].Value);
                episode = int.Parse(mark.Groups[2].Success ? mark.Groups[2].Value : mark.Groups[4].Value);
            }
            return new(title.Category, title.Id, season, episode, title.Title, "", byName ? "name" : "ai");
        }
        return null;
    }

    static readonly HttpClient Self = new();

    /// <summary>Whether the user lets AI name files: read from their preferences through /v1/me, the route that keeps them.</summary>
    static async Task<bool> AiAllowedAsync(HttpRequest request)
    {
        using var ask = new HttpRequestMessage(HttpMethod.Get, $"{request.Scheme}://{request.Host}/v1/me");
        ask.Headers.TryAddWithoutValidation("Authorization", request.Headers.Authorization.ToString());
        try
        {
            using var answer = await Self.SendAsync(ask);
            if (!answer.IsSuccessStatusCode) return false;
            return JsonNode.Parse(await answer.Content.ReadAsStringAsync())?["preferences"]?["aiMatching"]?.GetValue<bool?>() == true;
        }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>Files matched afresh; a path seen before keeps its id.</summary>
    static List<File> Scan(IEnumerable<(string Path, long Size)> found, List<File> before, bool ai) =>
        found.Select((f, i) => new File
        {
            Id = before.FirstOrDefault(b => b.Path == f.Path)?.Id ?? NewId(),
            FileId = i,
            Path = f.Path,
            Size = f.Size,
            Match = MatchOf(f.Path, ai),
        }).ToList();

    /// <summary>A new drive's own folders and videos.</summary>
    static void Seed(Drive drive)
    {
        (string, long)[] videos =
        [
            ("/Media/Movies/The Lantern Keeper (2024)/The Lantern Keeper (2024) 1080p.mkv", 2_400_000_000),
            ("/Media/Movies/The Lantern Keeper (2024)/Extras/Behind the Scenes.mkv", 180_000_000),
            ("/Media/Movies/Iron.Orchard.2019.720p.mkv", 1_100_000_000),
            ("/Media/Movies/holiday clip.mp4", 40_000_000),
            ("/Media/Shows/Harbor Street/Season 1/Harbor.Street.S01E01.mkv", 700_000_000),
            ("/Media/Shows/Harbor Street/Season 1/Harbor.Street.S01E02.mkv", 700_000_000),
        ];
        foreach (var (path, size) in videos) Store(drive, path, size);
        AddDir(drive, "/Downloads");
    }

    static void AddDir(Drive drive, string path)
    {
        for (var at = path.TrimEnd('/'); at.Length > 0; at = at[..at.LastIndexOf('/')]) drive.Dirs.Add(at);
    }

    static void Store(Drive drive, string path, long size)
    {
        drive.Stored[path] = size;
        AddDir(drive, path[..path.LastIndexOf('/')]);
    }

    static IEnumerable<(string Path, long Size)> FilesUnder(Drive drive, string root) =>
        drive.Stored.Where(f => f.Key.StartsWith(root.TrimEnd('/') + "/", StringComparison.Ordinal))
            .Select(f => (f.Key[(root.TrimEnd('/').Length + 1)..], f.Value));

    /// <summary>Progress is read off the clock: a download lands on its drive four seconds in.</summary>
    static Download Advance(State state, Download download)
    {
        if (download.Status != "pending") return download;
        download.Progress = Math.Min(100, Math.Round((DateTimeOffset.UtcNow - download.Started).TotalSeconds * 25, 1));
        if (download.Progress < 100) return download;
        download.Status = "done";
        // The link in the request is never fetched: every finished download is stored as
        // 1,000,000,000 bytes under its destination, where a real drive would save the fetched
        // file at its own size.
        if (state.Drives.FirstOrDefault(d => d.Id == download.DriveId) is { } drive) Store(drive, download.Destination, 1_000_000_000);
        return download;
    }

    static string StreamUrl(HttpRequest request, string path) =>
        $"{request.Scheme}://{request.Host}/local-streams/{path}";

    /// <summary>The files a client found in a folder on its disk.</summary>
    static List<(string Path, long Size)> Found(JsonObject body) =>
        (body["files"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(f => (Path: Text(f, "path"), Size: f["size"]?.GetValue<long>() ?? 0)).Where(f => f.Path != null).ToList();

    static string Text(JsonObject body, string key) => body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static void Map(RouteGroupBuilder v1, WebApplication app)
    {
        // The streams handed out, served to anyone holding the link (a player sends no token).
        app.MapGet("/local-streams/{**rest}", (string rest) =>
        {
            // The same bytes for the same link, enough for a player to open and seek in.
            var bytes = new byte[256 * 1024];
            new Random(rest.GetHashCode(StringComparison.Ordinal)).NextBytes(bytes);
            // The bytes are random and not a real Matroska file, even though they are labelled as
            // one; a real stream link serves the file's own contents.
            return Results.File(bytes, "video/x-matroska", enableRangeProcessing: true);
        });

        // ---- Folders on a computer ----
        v1.MapGet("/local-folders", (HttpRequest request, string deviceId) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate) return Reply(state.Folders.Where(f => f.Nas != null || f.DeviceId == deviceId).ToList());
        });
        v1.MapPost("/local-folders", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Text(body, "name") is not { Length: > 0 } name) return StandIn.Error(400, "bad_request", "A folder needs a name");
            var folder = new Folder { Id = NewId(), Name = name, Path = name, DeviceId = Text(body, "deviceId") };
            folder.Files = Scan(Found(body), [], await AiAllowedAsync(request));
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate) state.Folders.Add(folder);
            return Reply(folder, 201);
        });
        v1.MapDelete("/local-folders/{id}", (HttpRequest request, string id) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
                return state.Folders.RemoveAll(f => f.Id == id) > 0 ? Results.NoContent() : StandIn.Error(404, "not_found", "No such folder");
        });
        v1.MapPut("/local-folders/{id}/files", async (HttpRequest request, string id) =>
        {
            var found = Found(await StandIn.BodyAsync(request));
            var ai = await AiAllowedAsync(request);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Folders.FirstOrDefault(f => f.Id == id && f.Nas == null) is not { } folder) return StandIn.Error(404, "not_found", "No such folder");
                folder.Files = Scan(found, folder.Files, ai);
                return Reply(folder);
            }
        });
        v1.MapPost("/local-folders/{id}/refresh", async (HttpRequest request, string id) =>
        {
            var ai = await AiAllowedAsync(request);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Folders.FirstOrDefault(f => f.Id == id) is not { Nas: { } nas } folder) return StandIn.Error(404, "not_found", "No such drive folder");
                if (state.Drives.FirstOrDefault(d => d.Id == nas.Id) is not { } drive) return StandIn.Error(502, "upstream_error", "The drive is gone", "gone");
                folder.Files = Scan(FilesUnder(drive, nas.Path), folder.Files, ai);
                return Reply(folder);
            }
        });
        v1.MapPost("/local-files/{id}/stream", (HttpRequest request, string id) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                var folder = state.Folders.FirstOrDefault(f => f.Files.Any(x => x.Id == id));
                if (folder?.Nas == null) return StandIn.Error(404, "not_found", "No such file on a drive");
                var file = folder.Files.First(x => x.Id == id);
                return Reply(new { url = StreamUrl(request, $"drive/{id}/{Uri.EscapeDataString(file.Path.Split('/')[^1])}") });
            }
        });

        // ---- Network drives ----
        v1.MapGet("/nas", (HttpRequest request) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate) return Reply(state.Drives.ToList());
        });
        v1.MapPost("/nas", async (HttpRequest request, ILogger<Drive> log) =>
        {
            var body = await StandIn.BodyAsync(request);
            var brand = Text(body, "brand") ?? "synology";
            var address = Text(body, "address")?.Trim() ?? "";
            var username = Text(body, "username") ?? "";
            var password = Text(body, "password") ?? "";
            var code = Text(body, "code");
            // Past these checks, any password of six or more characters is accepted, since there
            // is no account to check it against, unlike a real drive.
            if (address.Length == 0 || username.Length == 0) return StandIn.Error(400, "bad_request", "Fill in the address and user name");
            // The drive turns away a password shorter than six characters.
            if (password.Length < 6) return StandIn.Error(400, "bad_request", "That user name or password didn’t work", "wrong_login");
            // Synology and QNAP drives ask for the authenticator's code; a WebDAV share doesn't.
            if (brand != "webdav")
            {
                if (string.IsNullOrEmpty(code))
                {
                    log.LogInformation("Authenticator code for {User} on {Address}: {Code}", username, address, CodeFor(address, username));
                    return StandIn.Error(400, "bad_request", "Enter the code from your authenticator app", "code_required");
                }
                // The code depends only on the address and user name, so the same code works every
                // time, unlike an authenticator app's code, which changes with the clock.
                if (code != CodeFor(address, username)) return StandIn.Error(400, "bad_request", "That code didn’t work", "wrong_code");
            }
            var drive = new Drive
            {
                Id = NewId(), Brand = brand, Name = address.Split('.', ':', '/')[0], Address = address, Username = username,
                CanSave = brand != "webdav", PlaysInBrowser = brand == "webdav",
            };
            Seed(drive);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate) state.Drives.Add(drive);
            return Reply(drive, 201);
        });
        v1.MapPatch("/nas/{id}", async (HttpRequest request, string id) =>
        {
            var body = await StandIn.BodyAsync(request);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Drives.FirstOrDefault(d => d.Id == id) is not { } drive) return StandIn.Error(404, "not_found", "No such drive");
                // A folder chosen to save into is made on the drive if it isn't there yet.
                if (Text(body, "moviesFolder") is { } movies) { drive.MoviesFolder = movies; AddDir(drive, movies); }
                if (Text(body, "showsFolder") is { } shows) { drive.ShowsFolder = shows; AddDir(drive, shows); }
                return Reply(drive);
            }
        });
        v1.MapDelete("/nas/{id}", (HttpRequest request, string id) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Drives.RemoveAll(d => d.Id == id) == 0) return StandIn.Error(404, "not_found", "No such drive");
                state.Folders.RemoveAll(f => f.Nas?.Id == id);
                state.Downloads.RemoveAll(d => d.DriveId == id);
                return Results.NoContent();
            }
        });
        v1.MapGet("/nas/{id}/folders", (HttpRequest request, string id, string path) =>
        {
            var at = string.IsNullOrEmpty(path) || path == "/" ? "" : path.TrimEnd('/');
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Drives.FirstOrDefault(d => d.Id == id) is not { } drive) return StandIn.Error(404, "not_found", "No such drive");
                if (at.Length > 0 && !drive.Dirs.Contains(at)) return StandIn.Error(502, "upstream_error", "No such folder on the drive", "not_found");
                var folders = drive.Dirs.Where(d => d.LastIndexOf('/') == at.Length && d.StartsWith(at + "/", StringComparison.Ordinal))
                    .Select(d => new { name = d[(at.Length + 1)..], path = d }).ToList();
                return Reply(new { path = at.Length == 0 ? "/" : at, folders });
            }
        });
        v1.MapPost("/nas/{id}/folders", async (HttpRequest request, string id) =>
        {
            var path = Text(await StandIn.BodyAsync(request), "path")?.TrimEnd('/');
            var ai = await AiAllowedAsync(request);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Drives.FirstOrDefault(d => d.Id == id) is not { } drive) return StandIn.Error(404, "not_found", "No such drive");
                if (string.IsNullOrEmpty(path)) return StandIn.Error(400, "bad_request", "Pick a folder inside the drive");
                // A folder made in the picker is made on the drive now.
                AddDir(drive, path);
                var folder = new Folder { Id = NewId(), Name = path.Split('/')[^1], Path = path, Nas = new(id, path) };
                folder.Files = Scan(FilesUnder(drive, path), [], ai);
                state.Folders.Add(folder);
                return Reply(folder, 201);
            }
        });
        v1.MapPost("/nas/{id}/downloads", async (HttpRequest request, string id) =>
        {
            var body = await StandIn.BodyAsync(request);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Drives.FirstOrDefault(d => d.Id == id) is not { } drive) return StandIn.Error(404, "not_found", "No such drive");
                if (!drive.CanSave) return StandIn.Error(400, "bad_request", $"{drive.Name} can’t save downloads");
                if (Text(body, "url") is null || Text(body, "title") is not { } title) return StandIn.Error(400, "bad_request", "A download needs a link and a title");
                var movies = Text(body, "category") == "movies";
                // A folder given with a download becomes the drive's folder for that kind, so the
                // items after it follow without one.
                if (Text(body, "folder") is { } given) { if (movies) drive.MoviesFolder = given; else drive.ShowsFolder = given; }
                var folder = movies ? drive.MoviesFolder : drive.ShowsFolder;
                if (folder is null) return StandIn.Error(400, "bad_request", "Choose a folder first", "folder_needed");
                AddDir(drive, folder);
                var download = new Download
                {
                    Id = NewId(), DriveId = id, DriveName = drive.Name, Title = title,
                    Destination = folder.TrimEnd('/') + "/" + (Text(body, "filename") ?? title + ".mkv"),
                    Status = "pending", Progress = 0, CreatedAt = Now, Started = DateTimeOffset.UtcNow,
                };
                state.Downloads.Add(download);
                return Reply(download, 201);
            }
        });
        v1.MapGet("/nas-downloads", (HttpRequest request) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate) return Reply(state.Downloads.Select(d => Advance(state, d)).ToList());
        });
        v1.MapDelete("/nas-downloads/{id}", (HttpRequest request, string id) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
                return state.Downloads.RemoveAll(d => d.Id == id) > 0 ? Results.NoContent() : StandIn.Error(404, "not_found", "No such download");
        });

        // ---- Links added to a streaming service ----
        v1.MapGet("/collection", (HttpRequest request) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate) return Reply(state.Items.ToList());
        });
        v1.MapPost("/collection", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var magnet = Text(body, "magnet") ?? "";
            var hash = Regex.Match(magnet, "xt=urn:btih:([0-9a-fA-F]{40}|[a-zA-Z2-7]{32})");
            if (!magnet.StartsWith("magnet:?", StringComparison.Ordinal) || !hash.Success) return StandIn.Error(400, "bad_request", "That isn't a magnet link");
            var dn = Regex.Match(magnet, "[?&]dn=([^&]*)");
            var name = Text(body, "title") ?? (dn.Success ? Uri.UnescapeDataString(dn.Groups[1].Value.Replace('+', ' ')) : hash.Groups[1].Value[..8]);
            var stem = Regex.Replace(name, @"\.(mkv|mp4|m4v|avi|mov|webm)$", "", RegexOptions.IgnoreCase);
            var ai = await AiAllowedAsync(request);
            var item = new Item
            {
                Id = NewId(), Title = stem, Magnet = magnet, InfoHash = Hex(hash.Groups[1].Value),
                Service = Text(body, "service") ?? "realdebrid", RemoteId = NewId(), LastSyncedAt = Now, CreatedAt = Now, UpdatedAt = Now,
                // What the torrent holds: the video it names and the sample packed beside it.
                Files = Scan([($"{stem}/{stem}.mkv", 1_800_000_000), ($"{stem}/Sample/sample.mkv", 30_000_000)], [], ai),
            };
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Items.FirstOrDefault(i => i.InfoHash == item.InfoHash) is { } known) return Reply(known, 201);
                state.Items.Add(item);
            }
            return Reply(item, 201);
        });
        v1.MapDelete("/collection/{id}", (HttpRequest request, string id) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
                return state.Items.RemoveAll(i => i.Id == id) > 0 ? Results.NoContent() : StandIn.Error(404, "not_found", "No such link");
        });
        v1.MapPost("/collection/{id}/refresh", (HttpRequest request, string id) =>
        {
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Items.FirstOrDefault(i => i.Id == id) is not { } item) return StandIn.Error(404, "not_found", "No such link");
                item.LastSyncedAt = Now;
                return Reply(item);
            }
        });
        v1.MapPost("/collection/{id}/play", async (HttpRequest request, string id) =>
        {
            var body = await StandIn.BodyAsync(request);
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Items.FirstOrDefault(i => i.Id == id) is not { } item) return StandIn.Error(404, "not_found", "No such link");
                // Without a file named, the largest one plays.
                var file = body["fileId"]?.GetValue<int>() is int fileId
                    ? item.Files.FirstOrDefault(f => f.FileId == fileId)
                    : item.Files.MaxBy(f => f.Size);
                var leaf = file?.Path.Split('/')[^1];
                return Reply(new
                {
                    service = item.Service, status = file == null ? "failed" : "ready", remoteId = item.RemoteId, progress = (double?)100,
                    streamUrl = file == null ? null : StreamUrl(request, $"added/{item.Id}/{file.FileId}/{Uri.EscapeDataString(leaf)}"),
                    filename = leaf, message = file == null ? "That file isn't in this link" : null,
                });
            }
        });
        v1.MapPut("/collection/{id}/files/{fileId}/match", async (HttpRequest request, string id, string fileId) =>
        {
            var body = await StandIn.BodyAsync(request);
            var category = Text(body, "category");
            var tmdbId = body["tmdbId"]?.GetValue<int>() ?? 0;
            var state = Users.For(StandIn.UserOf(request));
            lock (state.Gate)
            {
                if (state.Items.FirstOrDefault(i => i.Id == id) is not { } item
                    || item.Files.FirstOrDefault(f => f.FileId.ToString(CultureInfo.InvariantCulture) == fileId || f.Id == fileId) is not { } file)
                    return StandIn.Error(404, "not_found", "No such file");
                if (Catalog.Find(category, tmdbId) is not { } title) return StandIn.Error(400, "bad_request", "No such title");
                file.Match = new(category, tmdbId, body["season"]?.GetValue<int?>(), body["episode"]?.GetValue<int?>(), title.Title, "", "user");
                item.UpdatedAt = Now;
                return Reply(item);
            }
        });
    }
}
