/*
 * Holds the state of the Live TV page: the playlists, the one that is open, its stations, its
 * guide and the customer's marks, all as observable properties the UI binds to. RefreshAsync
 * fetches the playlist list and opens one. OpenAsync reads that playlist's source, builds the
 * stations off the UI thread and fetches the marks alongside, then starts the guide loading. A
 * generation counter, shared by OpenAsync, LoadGuide and WantGuide, makes any result that finishes
 * after a newer open be dropped. Marks and guide are always replaced whole, never edited in place,
 * and favourites show at once and are put back if the backend refuses. Browsing, search, recents
 * and country suggestions are all computed afresh from Stations, Marks, Guide and Countries each
 * time they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;

namespace Gardanor.Live;

/// <summary>
/// Live TV: the playlists, the channels of the open one, its guide, and what the
/// customer marked as favourite or watched.
/// </summary>
public sealed partial class LiveModel : ObservableObject
{
    /// <summary>
    /// Every call through this client can throw ApiException, and each caller here catches it,
    /// either to report it or to ignore it.
    /// </summary>
    private GardanorApi api;
    private ToastCenter toasts;

    /// <summary>The entries whose per-channel guide has already been asked for, so each is asked once.</summary>
    private readonly HashSet<string> guideAsked = new();
    /// <summary>
    /// Raised by each OpenAsync and by Reset. Asynchronous work records the value when it starts
    /// and drops its result if the value has changed by the time it finishes, so a slow earlier
    /// open cannot overwrite a later one, nor refill the page after its playlist was removed.
    /// </summary>
    private int generation;

    public LiveModel(GardanorApi api, ToastCenter toasts)
    {
        this.api = api;
        this.toasts = toasts;
    }

    /// <summary>
    /// Each field generates a public property that raises change notifications. Collections are
    /// assigned a new instance to change them, which is what makes bound lists refresh.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<LivePlaylist> playlists = [];
    [ObservableProperty] private bool playlistsLoaded;
    /// <summary>
    /// Null when nothing is open. Playlist looks this id up in Playlists, so Playlist is also null
    /// when the id is no longer listed.
    /// </summary>
    [ObservableProperty] private string? playlistId;
    [ObservableProperty] private LoadStatus status = new LoadStatus.Idle();
    [ObservableProperty] private IReadOnlyList<Station> stations = [];
    [ObservableProperty] private IReadOnlyList<string> groups = [];
    [ObservableProperty] private IReadOnlyDictionary<string, List<LiveProgramme>> guide = new Dictionary<string, List<LiveProgramme>>();
    [ObservableProperty] private bool hasGuide;
    /// <summary>
    /// Keyed by channel id. When the backend returns two marks for one channel, only the first is
    /// kept.
    /// </summary>
    [ObservableProperty] private IReadOnlyDictionary<string, LiveChannelMark> marks = new Dictionary<string, LiveChannelMark>();
    [ObservableProperty] private string query = "";
    [ObservableProperty] private Pane view = Pane.Home;
    [ObservableProperty] private string? selectedKey;
    /// <summary>
    /// An empty list means no country filter, both in Browse and in JustStarted.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> countries = [];
    /// <summary>
    /// When true, Browse ignores Countries entirely.
    /// </summary>
    [ObservableProperty] private bool everyCountry;

    /// <summary>
    /// Which version of a station the customer picked, by station key.  A station with
    /// no pick plays its first version.
    /// </summary>
    private readonly Dictionary<string, string> picked = new();

    /// <summary>
    /// The last reading whose results were applied. LoadGuide and WantGuide read its guide kind
    /// from here, and Reset does not clear it.
    /// </summary>
    private LiveReader.Loaded? loaded;

    public LivePlaylist? Playlist => Playlists.FirstOrDefault(p => p.Id == PlaylistId);
    /// <summary>
    /// Looked up by key on every read, so it follows a replaced Stations list. It is null when the
    /// key is not in the open playlist.
    /// </summary>
    public Station? Selected => SelectedKey is { } key ? Stations.FirstOrDefault(s => s.Key == key) : null;

    /// <summary>Playlists are quick to read; this is called at start-up and whenever the list changes.</summary>
    public async Task RefreshAsync()
    {
        List<LivePlaylist> next;
        // On failure the old list stays, but the page is still told that loading has finished, so
        // it stops waiting.
        try { next = await api.ListLivePlaylists(); }
        catch (ApiException) { PlaylistsLoaded = true; return; }

        Playlists = next;
        PlaylistsLoaded = true;

        var remembered = LocalSettings.LivePlaylist;
        // The order of preference is the playlist already open if it is still listed, then the one
        // remembered in settings, then the first one.
        var id = Playlists.FirstOrDefault(p => p.Id == PlaylistId)?.Id
            ?? Playlists.FirstOrDefault(p => p.Id == remembered)?.Id
            ?? Playlists.FirstOrDefault()?.Id;

        // Reopens only when the choice changed or no stations are loaded. Stations is also empty
        // after a failed open, so a refresh retries it.
        if (id is not null && (id != PlaylistId || Stations.Count == 0))
        {
            await OpenAsync(id);
        }

        // Deleting the playlist that was open leaves nothing selected.  Without this the
        // Live TV page is half-gone: the list loses the playlist but the grid keeps the
        // last one's channels, the guide and its marks, and the empty state never appears.
        if (next.Count == 0)
        {
            Reset();
        }
    }

    /// <summary>Nothing is open: the state Start is in, and the one deleting the open playlist returns to.</summary>
    private void Reset()
    {
        generation++;
        PlaylistId = null;
        Stations = [];
        Groups = [];
        Guide = new Dictionary<string, List<LiveProgramme>>();
        Marks = new Dictionary<string, LiveChannelMark>();
        Status = new LoadStatus.Idle();
    }

    /// <summary>
    /// Opens a playlist that is already configured: fetches its source and reads it.  The
    /// guide is read after and never blocks the channels.
    /// 
    /// Marks are fetched alongside: it is one quick call, and the first opening shows the
    /// favourites and recents filled in rather than empty and then filling in again.
    /// </summary>
    public async Task OpenAsync(string id)
    {
        // Captures this open's generation before the first await.
        var mine = ++generation;
        PlaylistId = id;
        LocalSettings.LivePlaylist = id;
        Status = new LoadStatus.Loading();
        Guide = new Dictionary<string, List<LiveProgramme>>();
        // Per-channel asks belong to the previous playlist, so the record of them is cleared along
        // with its guide.
        guideAsked.Clear();
        View = Pane.Home;

        try
        {
            // Both requests are started before either is awaited, so they run at the same time.
            var source = api.GetLivePlaylistSource(id);
            var marking = api.ListLiveMarks(id);

            var reading = await source;
            var next = await LiveReader.LoadAsync(reading.Source, reading.GuideUrl);

            // Building the stations walks the whole playlist a channel at a time; nothing
            // here needs the UI thread.
            var built = await Task.Run(() => Gardanor.Live.Stations.Build(next.Entries));

            IReadOnlyList<LiveChannelMark> all;
            try { all = await marking; }
            // The marks are a courtesy: a network that will not carry them still gets the
            // channels.
            catch (ApiException) { all = []; }

            // Checked only after every await. If another OpenAsync began meanwhile, none of this
            // reading is applied.
            if (mine != generation) return;

            loaded = next;
            Stations = built;
            Groups = next.Groups;
            var byChannel = new Dictionary<string, LiveChannelMark>();
            foreach (var mark in all) byChannel.TryAdd(mark.ChannelId, mark);
            Marks = byChannel;
            HasGuide = next.Guide is not LiveReader.Guide.None;
            // SuggestedCountries reads Stations and Marks, so it has to run after both are
            // assigned above.
            Countries = LocalSettings.LiveCountries(id) ?? SuggestedCountries();

            var last = LocalSettings.LiveChannel;
            // The order is the last channel from settings if this playlist has it, then the first
            // favourite, then the first station.
            SelectedKey = Stations.FirstOrDefault(s => s.Key == last)?.Key
                ?? Favorites.FirstOrDefault()?.Key
                ?? Stations.FirstOrDefault()?.Key;

            Status = new LoadStatus.Ready();
            // Runs after loaded and SelectedKey are set, because LoadGuide reads both of them.
            KeepCountsCurrent(next);
            LoadGuide();
        }
        catch (LiveReader.Problem problem)
        {
            // A failure is shown only when it belongs to the latest open.
            if (mine == generation) Status = new LoadStatus.Failed(problem.Message);
        }
        catch (ApiException)
        {
            // Covers the source fetch. A failure of the marks request is already absorbed above.
            if (mine == generation) Status = new LoadStatus.Failed(LiveReader.Problem.Unreachable.Message);
        }
    }

    /// <summary>
    /// Keeps what the playlist list knows about a playlist in step with what a visit to
    /// it just learned, the obvious one being "No guide".  This sends NOTHING when
    /// nothing differs.
    /// </summary>
    private void KeepCountsCurrent(LiveReader.Loaded next)
    {
        // Does nothing when the open playlist is not in the list.
        if (Playlist is not { } playlist) return;

        // What THIS visit knows, not `loaded`.
        var check = next.Checked;
        if (check.ChannelCount == playlist.ChannelCount && check.HasGuide == playlist.HasGuide) return;

        // Not awaited. Quietly ignores a failure, so the next visit simply tries again.
        _ = Quietly(() => api.UpdateLivePlaylist(
            new UpdateLivePlaylistBody { Checked = check },
            playlist.Id));
    }

    /// <summary>
    /// Awaits the call and ignores ApiException only. Any other exception still faults the returned
    /// task.
    /// </summary>
    private static async Task Quietly(Func<Task> call)
    {
        try { await call(); }
        catch (ApiException) { }
    }

    /// <summary>
    /// An XMLTV guide is read whole and replaces the guide.  A per-channel guide is only
    /// asked for the channels about to be shown: the favourites, the recents and the
    /// selected channel.
    /// </summary>
    private async void LoadGuide()
    {
        // Does nothing until a playlist has been read.
        if (loaded is not { } at) return;
        var mine = generation;

        switch (at.Guide)
        {
            case LiveReader.Guide.Xmltv xmltv:
                var full = await LiveReader.ReadGuideAsync(xmltv.Url, at.Entries, 6);
                // Another playlist was opened while the guide was being read, so this guide is
                // discarded.
                if (mine != generation) return;
                Guide = full;
                break;
            case LiveReader.Guide.PerChannel:
                // Overlaps between favourites, recents and the selection do no harm, because
                // WantGuide asks for each entry id once.
                WantGuide([.. Favorites, .. Recent, .. (Selected is { } selected ? new[] { selected } : Array.Empty<Station>())]);
                break;
        }
    }

    /// <summary>Asks a per-channel guide for the stations given; each entry is asked once.</summary>
    public async void WantGuide(IEnumerable<Station> wanted)
    {
        // Only a per-channel guide is fetched piece by piece; anything else returns here.
        if (loaded?.Guide is not LiveReader.Guide.PerChannel perChannel) return;

        // Uses each station's first version. guideAsked.Add returns false for ids already seen, so
        // this one pass both filters the entries and records them. An id is recorded before the
        // request, so it is not asked again until the next OpenAsync clears the set.
        var entries = wanted.Select(s => s.Versions[0].Entry).Where(e => guideAsked.Add(e.Id)).ToList();
        if (entries.Count == 0) return;

        var mine = generation;
        var more = await LiveReader.ShortGuideAsync(perChannel.Login, entries);
        if (mine != generation) return;

        // Copied rather than added to in place: CollectionChanged cannot carry "and one in
        // the middle of it also now has one".  One replacement does.
        var guide = new Dictionary<string, List<LiveProgramme>>(Guide);
        // Programmes just fetched replace any already held for the same id.
        foreach (var (id, programmes) in more) guide[id] = programmes;
        Guide = guide;
    }

    // ─────────────────────────────── managing playlists

    /// <summary>
    /// Validates by reading the source, and saves the link itself when it answers: the
    /// configuration is what is refreshed later, so it must not be something read once
    /// and invented.
    /// </summary>
    public async Task<string?> AddAsync(LiveReader.Input input, string? guideUrl, string? name)
    {
        // The link the customer entered is what gets stored, not anything derived from reading it.
        var source = input.Source;
        try
        {
            // This local variable shadows the field. The reading only validates the link and
            // supplies Checked. Empty guide links and names become null.
            var loaded = await LiveReader.LoadAsync(source, string.IsNullOrEmpty(guideUrl) ? null : guideUrl);
            var playlist = await api.AddLivePlaylist(new AddLivePlaylistBody
            {
                Name = string.IsNullOrEmpty(name) ? null : name,
                Source = source,
                GuideUrl = string.IsNullOrEmpty(guideUrl) ? null : guideUrl,
                Checked = loaded.Checked,
            });

            // Appended to the list here rather than fetched again, then opened straight away.
            Playlists = [.. Playlists, playlist];
            await OpenAsync(playlist.Id);
            // Null means success; any string returned is the message to show.
            return null;
        }
        catch (LiveReader.Problem problem) { return problem.Message; }
        catch (ApiException ex) { return ex.Reason switch
        {
            "wrong_login" => LiveReader.Problem.WrongLogin.Message,
            "expired" => LiveReader.Problem.Expired.Message,
            "no_channels" => LiveReader.Problem.NoChannels.Message,
            _ => ex.Message,
        }; }
    }

    public async Task RemoveAsync(LivePlaylist playlist)
    {
        try
        {
            // The local list changes only after the backend has confirmed the removal.
            await api.RemoveLivePlaylist(playlist.Id);
            Playlists = Playlists.Where(p => p.Id != playlist.Id).ToList();
            if (PlaylistId != playlist.Id) return;

            // Clears the old channels first, so the page is empty even when no playlist remains to
            // open.
            Reset();
            if (Playlists.FirstOrDefault() is { } next) await OpenAsync(next.Id);
        }
        catch (ApiException ex) { toasts.Show(ex.Message); }
    }

    // ───────────────────────────────────────────────────────────── memory

    /// <summary>
    /// A station is a favourite when any of its channels is, so the row shows the star
    /// once whichever version was marked.
    /// </summary>
    public bool IsFavorite(Station station) => station.ChannelIds.Any(id => Marks.GetValueOrDefault(id)?.Favorite == true);

    /// <summary>When the customer last watched the channel at all — the most recent of its versions.</summary>
    public DateTimeOffset? WatchedAt(Station station) => station.ChannelIds
        .Select(id => Marks.GetValueOrDefault(id)?.WatchedAt)
        .Where(at => at is not null)
        .Select(at => DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : default(DateTimeOffset?))
        .Max();

    /// <summary>Whether the customer has watched any version of the station; search puts these first.</summary>
    public bool WasWatched(Station station) => WatchedAt(station) is not null;

    /// <summary>
    /// The answer is on screen before the network has said yes, and is put back with a
    /// toast when it fails.
    /// </summary>
    public void ToggleFavorite(Station station)
    {
        // The playlist is captured here, so the answer is saved for the playlist that was
        // open when it was given.
        if (PlaylistId is not { } id) return;
        // Decided over every version of the station, so a mark on any one of them counts.
        var on = !IsFavorite(station);
        // Marking goes to the version that plays; unmarking clears every channel of the
        // station that is a favourite.
        List<string> ids = on ? [VersionOf(station).Id] : station.ChannelIds.Where(c => Marks.GetValueOrDefault(c)?.Favorite == true).ToList();
        // Each affected channel is marked locally and sent separately, remembering its earlier
        // mark.
        foreach (var channel in ids)
        {
            // Kept so that SendMarkAsync can restore exactly this mark if the backend refuses.
            var before = Marks.GetValueOrDefault(channel);
            SetMark(channel, new LiveChannelMark
            {
                ChannelId = channel,
                Favorite = on,
                WatchedAt = before?.WatchedAt,
            });
            _ = SendMarkAsync(id, channel, on, before);
        }
    }

    /// <summary>
    /// Replaces the mark of THIS channel and keeps the others, so answers that arrive out
    /// of order never disagree about a channel they never meant.
    /// </summary>
    private void SetMark(string channel, LiveChannelMark mark) =>
        Marks = new Dictionary<string, LiveChannelMark>(Marks) { [channel] = mark };

    /// <summary>Back to never having been marked — what a failed favorite answer puts back.</summary>
    private void RemoveMark(string channel)
    {
        // A copy is edited, for the same whole-replacement reason as SetMark.
        var next = new Dictionary<string, LiveChannelMark>(Marks);
        next.Remove(channel);
        Marks = next;
    }

    private async Task SendMarkAsync(string id, string channel, bool on, LiveChannelMark? before)
    {
        try
        {
            await api.SetLiveFavorite(new SetLiveFavoriteBody { Favorite = on }, id, channel);
        }
        catch (ApiException)
        {
            // A channel with no earlier mark loses its mark entirely; otherwise the earlier mark
            // is restored.
            if (before is null) RemoveMark(channel);
            else SetMark(channel, before);
            toasts.Show("Could not save the favorite");
        }
    }

    // ───────────────────────────────────── browse

    /// <summary>Starred, in the playlist's order.</summary>
    public List<Station> Favorites => Stations.Where(IsFavorite).ToList();

    /// <summary>The most recently watched, latest first, at most a dozen.</summary>
    public List<Station> Recent => Stations
        .Select(s => (station: s, at: WatchedAt(s)))
        .Where(p => p.at is not null)
        .OrderByDescending(p => p.at)
        .Take(12)
        .Select(p => p.station)
        .ToList();

    /// <summary>The version of a station that plays: the one picked, else the first.</summary>
    public PlaylistEntry VersionOf(Station station) =>
        station.Versions.FirstOrDefault(v => picked.TryGetValue(station.Key, out var id) && v.Entry.Id == id)?.Entry
        ?? station.Versions[0].Entry;

    public void Pick(Station station, PlaylistEntry entry)
    {
        // The key stays the same, so Selected is announced by hand to show the newly picked
        // version.
        picked[station.Key] = entry.Id;
        OnPropertyChanged(nameof(Selected));
    }

    public void Select(Station station)
    {
        SelectedKey = station.Key;
        // Remembered so that the next OpenAsync selects this channel again.
        LocalSettings.LiveChannel = station.Key;
        WantGuide([station]);
    }

    public void Play(Station station, PlayController player)
    {
        Select(station);
        var entry = VersionOf(station);
        // Only an absolute URI is handed to the player; anything else shows a toast instead.
        if (!Uri.TryCreate(entry.StreamUrl, UriKind.Absolute, out _))
        {
            toasts.Show("This channel’s link doesn’t work");
            return;
        }

        // Favourites are numbered from one. The third favourite reads "3 · Live · " followed by
        // the title showing now, or the station name when there is none.
        var position = Favorites.IndexOf(station);
        var prefix = position >= 0 ? $"{position + 1} · " : "";
        player.PlayLive(entry.StreamUrl, station.Name, prefix + "Live · " + (OnNow(station).Now?.Title ?? station.Name));

        // With no playlist open, the viewing is not recorded.
        if (PlaylistId is not { } id) return;
        // Records the watch on the version that played, keeping its favourite flag. The round-trip
        // "o" format is what WatchedAt parses back.
        SetMark(entry.Id, new LiveChannelMark
        {
            ChannelId = entry.Id,
            Favorite = Marks.GetValueOrDefault(entry.Id)?.Favorite ?? false,
            WatchedAt = DateTimeOffset.UtcNow.ToString("o"),
        });
        // Best effort: the local mark stays even if the backend call fails.
        _ = Quietly(() => api.MarkLiveWatched(id, entry.Id));
    }

    /// <summary>Channel up and down through the list given, wrapping at both ends.</summary>
    public void Zap(IReadOnlyList<Station> list, int delta, PlayController player)
    {
        // An empty list does nothing.
        if (list.Count == 0) return;

        var current = Selected;
        var index = current is not null ? list.ToList().FindIndex(s => s.Key == current.Key) : -1;
        // A selection outside the list starts before the first station. With 5 stations, +1 then
        // plays index 0 and -1 gives (0−1+5)%5 = 4, the last. From index 4, +1 gives (4+1+5)%5 =
        // 0.
        var from = index < 0 ? (delta > 0 ? -1 : 0) : index;
        Play(list[(from + delta + list.Count) % list.Count], player);
    }

    /// <summary>What a station shows now, and what follows it.</summary>
    public Showing OnNow(Station station)
    {
        var now = DateTimeOffset.Now;
        // Uses the guide of the first version that has one.
        var programmes = station.ChannelIds
            .Select(id => Guide.GetValueOrDefault(id))
            .FirstOrDefault(l => l is not null) ?? [];
        // The programme whose start is at or before now and whose end is after now.
        var current = programmes.FirstOrDefault(p => p.Start <= now && p.End > now);
        // What comes next is everything starting at or after the current programme's end, or after
        // now when nothing is on, in the guide's own order.
        return new Showing(current, programmes.Where(p => p.Start >= (current?.End ?? now)).ToList());
    }

    /// <summary>At most five programmes that began less than twenty minutes ago, in the chosen countries.</summary>
    public List<(Station Station, LiveProgramme Programme)> JustStarted
    {
        get
        {
            // Empty while there is no guide, or while it has not arrived yet.
            if (!HasGuide || Guide.Count == 0) return [];

            var now = DateTimeOffset.Now;
            return Stations
                .Where(s => s.Kind is LiveKind.Sport or LiveKind.Movies
                    && (Countries.Count == 0 || (s.Country is { } country && Countries.Contains(country))))
                .Select(s => (station: s, programme: OnNow(s).Now))
                .Where(p => p.programme is not null && (now - p.programme.Start).TotalMinutes < 20)
                .Take(5)
                .Select(p => (p.station, p.programme!))
                .ToList();
        }
    }

    /// <summary>Every country in the playlist, the one with most channels first.</summary>
    public List<(string Country, int Count)> AllCountries => Stations
        .Where(s => s.Country is not null)
        .GroupBy(s => s.Country!)
        .Select(g => (Country: g.Key, Count: g.Count()))
        .OrderByDescending(p => p.Count)
        .ToList();

    public Gardanor.Live.Stations.Query SearchQuery =>
        Gardanor.Live.Stations.ParseQuery(Query, AllCountries.Select(c => c.Country).ToHashSet());

    /// <summary>
    /// Passes the chosen countries, the favourite test and the title showing now to the search.
    /// </summary>
    public List<Station> Results =>
        Gardanor.Live.Stations.Search(Stations, SearchQuery, Countries.ToHashSet(), IsFavorite, WasWatched, s => OnNow(s).Now?.Title);

    public void SetCountries(IReadOnlyList<string> next)
    {
        Countries = next;
        // Saved per playlist, and only when one is open.
        if (PlaylistId is { } id) LocalSettings.SetLiveCountries(id, next);
    }

    /// <summary>
    /// The three countries the customer favourited or watched most, and the country the
    /// computer is set to when the playlist has it.
    /// </summary>
    private List<string> SuggestedCountries()
    {
        var present = Stations.Where(s => s.Country is not null).Select(s => s.Country!).ToHashSet();

        var score = new Dictionary<string, int>();
        foreach (var station in Stations)
        {
            if (station.Country is not { } country) continue;
            // A favourite scores 2 for its country, and a watched non-favourite scores 1. France
            // with one favourite and two watched stations scores 4, so it ranks above Germany with
            // three watched stations at 3.
            if (IsFavorite(station)) score[country] = score.GetValueOrDefault(country) + 2;
            else if (WatchedAt(station).HasValue) score[country] = score.GetValueOrDefault(country) + 1;
        }
        var suggested = score.OrderByDescending(p => p.Value).Take(3).Select(p => p.Key).ToList();

        var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        // Takes the computer's region code, or for GB the code UK, whichever the playlist contains
        // first.
        var local = new[] { region, region == "GB" ? "UK" : null }.FirstOrDefault(c => c is not null && present.Contains(c));
        // Added after the top three, so there are at most four countries.
        if (local is not null && !suggested.Contains(local)) suggested.Add(local);
        return suggested;
    }

    /// <summary>
    /// The stations of a kind and group in the chosen countries.  Without a group, events
    /// with nothing on are left out and counted.
    /// </summary>
    public (List<Station> Stations, int EmptyEvents) Browse(LiveKind? kind, string? group)
    {
        // Stations with no country always pass, and EveryCountry or an empty Countries turns the
        // country filter off.
        var shown = Stations.Where(s =>
            (kind is null || s.Kind == kind)
            && (group is null || s.Group == group)
            && (EveryCountry || Countries.Count == 0 || s.Country is null || Countries.Contains(s.Country))).ToList();

        var empty = 0;
        // Empty events are removed only when no group is given, and they are counted.
        if (group is null)
        {
            empty = shown.Count(s => s.EmptyEvent);
            shown = shown.Where(s => !s.EmptyEvent).ToList();
        }
        return (shown, empty);
    }

    public List<(LiveKind Kind, int Count)> KindCounts()
    {
        // Counted over every kind in the chosen countries, with empty events already left out.
        var counts = Browse(null, null).Stations.GroupBy(s => s.Kind).ToDictionary(g => g.Key, g => g.Count());
        // Listed in the enum's order, leaving out kinds that have no stations.
        return Enum.GetValues<LiveKind>().Where(counts.ContainsKey).Select(k => (k, counts[k])).ToList();
    }

    public List<string> GroupsOf(LiveKind? kind)
    {
        // Keeps each group once, in the order it first appears.
        var seen = new HashSet<string>();
        return Browse(kind, null).Stations
            .Where(s => s.Group is not null && seen.Add(s.Group))
            .Select(s => s.Group!)
            .ToList();
    }

    public abstract record LoadStatus
    {
        public sealed record Idle : LoadStatus;
        public sealed record Loading : LoadStatus;
        public sealed record Ready : LoadStatus;
        public sealed record Failed(string Message) : LoadStatus;
    }

    public sealed record Pane(bool Browsing, LiveKind? Kind = null, string? Group = null)
    {
        /// <summary>
        /// Not browsing, with no kind or group: the page Open returns to.
        /// </summary>
        public static readonly Pane Home = new(false);
    }

    public sealed record Showing(LiveProgramme? Now, List<LiveProgramme> Next)
    {
        /// <summary>
        /// The elapsed share of the current programme, between 0 and 1. For 20:00–21:00 at 20:15 it
        /// is 900/3600 = 0.25, and it is 0 when nothing is on.
        /// </summary>
        public double Progress => Now is not null
            ? Math.Clamp((DateTimeOffset.Now - Now.Start).TotalSeconds / (Now.End - Now.Start).TotalSeconds, 0, 1)
            : 0;
    }
}
