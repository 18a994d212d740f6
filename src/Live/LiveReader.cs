/*
 * Turns a chosen Live TV source into a Loaded result holding the channels, their groups, a guide
 * choice and the login's expiry, and later fills that guide in. LoadAsync branches on the source
 * kind. An Xtream login must be active and unexpired before its categories and streams are fetched
 * side by side, while a file or link is parsed as M3U. Every branch ends in Finish, which refuses
 * an empty channel list. The Guide it picks tells the caller what to do next: an Xmltv guide goes
 * to ReadGuideAsync and a PerChannel guide to ShortGuideAsync. All requests share one HttpClient,
 * and refusals are raised as Problem.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gardanor.Api;

namespace Gardanor.Live;

/// <summary>
/// Gets a selected Live TV provider's channel list and guide.
/// </summary>
public static partial class LiveReader
{
    /// <summary>
    /// 64 × 1024 × 1024 is 67,108,864 bytes. It is computed as long.
    /// </summary>
    private const long MaxPlaylistBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The most channels whose whole guide is fetched at once. Past this, each channel's own guide is asked for
    /// instead.
    /// </summary>
    private const int FullGuideLimit = 3000;

    /// <summary>
    /// The most upcoming programmes kept for a channel.
    /// </summary>
    private const int MaxProgrammes = 12;

    /// <summary>
    /// A single static client is shared by every request this class makes.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // With cookies off, nothing is stored between requests. Compressed bodies of every
        // supported kind are unpacked before they are read.
        var client = new HttpClient(new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // This User-Agent is sent with every request on the shared client.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Gardanor/1 (mpv)");
        return client;
    }

    //
    // Reading
    //

    /// <summary>
    /// Reads a selected playlist source, whichever provider it came from. An entered guide address is used when
    /// there is one; otherwise an Xtream login's own guide, or the guide the playlist itself names.
    /// </summary>
    public static async Task<Loaded> LoadAsync(LivePlaylistSource source, string? guideUrl)
    {
        // Only "xtream" and "file" are matched by name; any other kind, "m3u" included, is treated
        // as a link.
        switch (source.Kind)
        {
            case "xtream":
            {
                // Missing server, username or password become empty strings, so the account
                // request still goes out and its answer decides the result.
                var login = new XtreamLogin(source.Server ?? "", source.Username ?? "", source.Password ?? "");

                // An empty account answer, or one XtreamAccount can't read, is raised as
                // WrongLogin rather than Unreachable.
                var (active, expires) = LivePlaylistParser.XtreamAccount(await JsonAsync(LivePlaylistParser.XtreamUrl(login), Problem.WrongLogin)) ?? throw Problem.WrongLogin;
                // The expiry is checked before any channel request, so an expired login never
                // fetches its lists.
                if (!active || expires < DateTimeOffset.Now) throw Problem.Expired;

                //
                // Only the categories may fail; they are then read as nothing.
                //
                var categories = JsonAsync(LivePlaylistParser.XtreamUrl(login, "get_live_categories"));
                // Both requests are started before either is awaited, so they run at the same
                // time. If categories fail, streams keep running and are still awaited below.
                var streams = JsonAsync(LivePlaylistParser.XtreamUrl(login, "get_live_streams"));
                JsonElement categoryList;
                try
                {
                    categoryList = await categories;
                }
                catch (Problem)
                {
                    // A default JsonElement stands for no categories. A failure of the streams
                    // request is not caught and ends the load.
                    categoryList = default;
                }
                var entries = LivePlaylistParser.XtreamEntries(login, categoryList, await streams);
                // An entered guide always wins. Otherwise, 2,500 channels get the login's whole
                // XMLTV guide and 5,000 get per-channel guides; exactly 3,000 still counts as
                // whole.
                var guide = guideUrl is not null
                    ? (Guide)new Guide.Xmltv(guideUrl)
                    : entries.Count <= FullGuideLimit
                        ? new Guide.Xmltv(LivePlaylistParser.XtreamGuideUrl(login))
                        : new Guide.PerChannel(login);
                return Finish(entries, guide, expires);
            }
            case "file":
            {
                var playlist = LivePlaylistParser.ParseM3u(source.Content ?? "");
                // With no entered guide and none named in the file, the result is Guide.None,
                // which Checked reports as no guide. File and link sources never carry an expiry.
                return Finish(playlist.Entries, (guideUrl ?? playlist.GuideUrl) is { } url ? new Guide.Xmltv(url) : new Guide.None(), null);
            }
            default:
            {
                // A relative or empty address fails here and is reported as the provider being
                // unreachable.
                if (!Uri.TryCreate(source.Url ?? "", UriKind.Absolute, out var uri)) throw Problem.Unreachable;
                var playlist = LivePlaylistParser.ParseM3u(await TextAsync(uri.ToString()));
                return Finish(playlist.Entries, (guideUrl ?? playlist.GuideUrl) is { } url ? new Guide.Xmltv(url) : new Guide.None(), null);
            }
        }
    }

    /// <summary>
    /// The loaded channels, at least one, with their groups.
    /// </summary>
    private static Loaded Finish(List<PlaylistEntry> entries, Guide guide, DateTimeOffset? expiresAt)
    {
        // Every LoadAsync branch passes through here, so a Loaded never has zero entries.
        if (entries.Count == 0) throw Problem.NoChannels;
        return new(entries, LivePlaylistParser.Groups(entries), guide, expiresAt);
    }

    //
    // Guides
    //

    /// <summary>
    /// The whole guide at a link, every programme falling inside the next <paramref name="hours"/> hours, filed by
    /// the channels it matches, the first <see cref="MaxProgrammes"/> of each earliest first.
    /// </summary>
    ///
    /// <remarks>
    /// Tolerant throughout: a guide the link doesn't answer with gives nothing, and one that breaks off while being
    /// read keeps what arrived. The guide is kept in a temporary file while it is read.
    /// </remarks>
    public static async Task<Dictionary<string, List<LiveProgramme>>> ReadGuideAsync(string link, IReadOnlyList<PlaylistEntry> entries, double hours)
    {
        // The random 32-hex-digit name keeps concurrent reads from sharing a file.
        var file = Path.Combine(Path.GetTempPath(), $"gardanor-guide-{Guid.NewGuid():N}");
        try
        {
            // Reading headers first lets the body stream straight into the file instead of being
            // held in memory.
            using (var response = await Http.GetAsync(link, HttpCompletionOption.ResponseHeadersRead))
            {
                // The finally below still runs, and deleting a file that was never created does
                // not throw.
                if (!response.IsSuccessStatusCode) return [];
                // The stream is closed when this block ends, so the file is complete and unlocked
                // before XmltvReader opens it.
                await using var output = File.Create(file);
                await response.Content.CopyToAsync(output);
            }
            // Parsing runs on the thread pool, away from the caller's context.
            return await Task.Run(() =>
            {
                var now = DateTimeOffset.Now;
                var matcher = new GuideMatcher(entries);
                var programmes = new Dictionary<string, List<LiveProgramme>>();
                // The dictionary is filled as programmes arrive, so a guide that breaks off
                // partway keeps what was read before the error.
                try
                {
                    // The window starts at the moment parsing begins. With hours = 24, only
                    // programmes within the next day reach the callback.
                    XmltvReader.Read(file, new(now, now.AddHours(hours), matcher, (channel, programme) =>
                    {
                        // One guide channel can match several playlist entries, and each of them
                        // gets its own copy of the programme in its list.
                        foreach (var id in matcher.ChannelsOf(channel))
                        {
                            if (!programmes.TryGetValue(id, out var found)) programmes[id] = found = [];
                            found.Add(programme);
                        }
                    }));
                }
                catch (Exception problem) when (problem is IOException or InvalidDataException) { }
                // A channel with 20 programmes keeps its earliest 12 by start time. Channels with
                // no programmes never appear as keys.
                return programmes.ToDictionary(p => p.Key, p => p.Value.OrderBy(x => x.Start).Take(MaxProgrammes).ToList());
            });
        }
        catch (Exception problem) when (problem is HttpRequestException or TaskCanceledException or IOException)
        {
            // Network failures, timeouts and file errors all give an empty guide instead of an
            // exception.
            return [];
        }
        finally
        {
            try
            {
                // The temporary file is removed on every path, and a failed delete is ignored.
                File.Delete(file);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Each channel's own short guide through the Xtream login, a few programmes each, with at most four asked for
    /// at once. A channel whose guide can't be read gets an empty one.
    /// </summary>
    public static async Task<Dictionary<string, List<LiveProgramme>>> ShortGuideAsync(XtreamLogin login, IEnumerable<PlaylistEntry> entries)
    {
        // At most four short-guide requests are in flight. The semaphore is disposed only after
        // WhenAll has seen every task release it.
        using var gate = new SemaphoreSlim(4);
        var found = new Dictionary<string, List<LiveProgramme>>();
        // Entries without an Xtream id are left out entirely, so they get no key in the result.
        foreach (var (channel, guide) in await Task.WhenAll(entries.Where(e => e.XtreamId != null).Select(async entry =>
        {
            await gate.WaitAsync();
            try
            {
                // The request asks the provider for up to four programmes per channel.
                var body = await JsonAsync(LivePlaylistParser.XtreamUrl(login, "get_short_epg", new Dictionary<string, string>
                {
                    ["stream_id"] = entry.XtreamId!,
                    ["limit"] = "4",
                }));
                return (entry.Id, LivePlaylistParser.ShortGuide(body));
            }
            catch (Problem)
            {
                // Only Problem is turned into an empty guide. Any other exception fails WhenAll
                // and the whole call.
                return (entry.Id, []);
            }
            finally
            {
                gate.Release();
            }
        })))
        {
            // If two entries share an Id, the later result in list order overwrites the earlier
            // one.
            found[channel] = guide;
        }
        return found;
    }

    //
    // Downloading
    //

    /// <summary>
    /// Text at a link, for the playlist itself, read as UTF-8.
    /// </summary>
    private static async Task<string> TextAsync(string url)
    {
        // The playlist is decoded as UTF-8 whatever the server declares. Passing null leaves no
        // login-specific problem for DataAsync.
        return System.Text.Encoding.UTF8.GetString(await DataAsync(url, null));
    }

    /// <summary>
    /// The body at a link, at most <see cref="MaxPlaylistBytes"/>. A portal that turns the login away
    /// (401 or 403) is raised as <paramref name="refused"/> when one is given; anything else that
    /// stops the download, as the provider being unreachable.
    /// </summary>
    private static async Task<byte[]> DataAsync(string url, Problem? refused)
    {
        try
        {
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (refused is not null && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw refused;
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxPlaylistBytes) throw Problem.Unreachable;
            await using var body = await response.Content.ReadAsStreamAsync();
            using var copy = new MemoryStream();
            // Copied a buffer at a time so a body that never says its length still stops at the cap.
            var buffer = new byte[81920];
            for (int read; (read = await body.ReadAsync(buffer)) > 0;)
            {
                if (copy.Length + read > MaxPlaylistBytes) throw Problem.Unreachable;
                copy.Write(buffer, 0, read);
            }
            return copy.ToArray();
        }
        catch (Exception problem) when (problem is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            throw Problem.Unreachable;
        }
    }

    /// <summary>
    /// A body that is the JSON the link promised. An empty body is raised as the given problem, one that isn't JSON
    /// as the provider being unreachable.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(string url, Problem? refused = null)
    {
        // The refused problem is also handed to DataAsync, so the login check can be refused from
        // there too.
        var body = await DataAsync(url, refused);
        // An empty account answer becomes WrongLogin. An empty category or stream answer becomes
        // Unreachable, which the category catch above absorbs.
        if (body.Length == 0) throw refused ?? Problem.Unreachable;
        try
        {
            // A body that isn't valid JSON is reported as Unreachable, not as a parse error.
            return JsonDocument.Parse(body).RootElement;
        }
        catch (JsonException)
        {
            throw Problem.Unreachable;
        }
    }

    //
    // What a provider can say
    //

    /// <summary>
    /// What stops a reading: a wrong login, one that has run out, no channels, or a provider that can't be reached.
    /// </summary>
    public sealed class Problem(string message) : Exception(message)
    {
        /// <summary>
        /// Each property builds a new exception, so every throw has its own instance and stack
        /// trace.
        /// </summary>
        public static Problem WrongLogin => new("The username or password is wrong.");
        public static Problem Expired => new("This login has run out. Check with your TV provider.");
        public static Problem NoChannels => new("No channels found. Check that this is your TV playlist.");
        public static Problem Unreachable => new("Couldn’t reach your TV provider. Check the address and try again.");
    }

    //
    // Types
    //

    /// <summary>
    /// Where a playlist source's channels come from.
    /// </summary>
    public abstract record Input
    {
        /// <summary>
        /// The Settings record for this input: a link in the Xtream fashion read as its login, any other link as an
        /// M3U address, a file as its content, and a login with its server given a scheme.
        /// </summary>
        public LivePlaylistSource Source => this switch
        {
            Link l when LivePlaylistParser.XtreamFromUrl(l.Url.Trim()) is { } x => new()
            {
                Kind = "xtream", Server = x.Server, Username = x.Username, Password = x.Password,
            },
            Link l => new()
            {
                Kind = "m3u", Url = l.Url.Trim(),
            },
            File f => new()
            {
                Kind = "file", Content = f.Content,
            },
            Login u => new()
            {
                Kind = "xtream",
                Server = (u.Server.Trim() is var s
                    && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ? s
                    : $"http://{s}").TrimEnd('/'),
                Username = u.Username.Trim(),
                Password = u.Password,
            },
            _ => throw new InvalidOperationException(),
        };

        /// <summary>
        /// An address to take a playlist from.
        /// </summary>
        public sealed record Link(string Url) : Input;

        /// <summary>
        /// A playlist file whose content is already read.
        /// </summary>
        public sealed record File(string Content) : Input;

        /// <summary>
        /// An address, login, and password for Xtream.
        /// </summary>
        public sealed record Login(string Server, string Username, string Password) : Input;
    }

    /// <summary>
    /// A playlist source's whole reading: its channels, their groups, the guide over them, and when the login runs
    /// out.
    /// </summary>
    public sealed record Loaded(List<PlaylistEntry> Entries, List<string> Groups, Guide Guide, DateTimeOffset? ExpiresAt)
    {
        /// <summary>
        /// What got loaded: the channel count, whether there is a guide, and when the login runs out.
        /// </summary>
        public LiveChecked Checked => new() { ChannelCount = Entries.Count, HasGuide = Guide is not Guide.None, ExpiresAt = ExpiresAt?.ToString("o") };
    }

    /// <summary>
    /// Where a provider's guide comes from: none, a whole guide in the XMLTV fashion, or each channel's own guide
    /// through an Xtream login.
    /// </summary>
    public abstract record Guide
    {
        /// <summary>
        /// Chosen when no guide address is known. Loaded.Checked then reports HasGuide as false.
        /// </summary>
        public sealed record None : Guide;

        /// <summary>
        /// A whole guide in the XMLTV fashion, at this address.
        /// </summary>
        public sealed record Xmltv(string Url) : Guide;

        /// <summary>
        /// Each channel's own guide, asked for through the Xtream login.
        /// </summary>
        public sealed record PerChannel(XtreamLogin Login) : Guide;
    }
}
