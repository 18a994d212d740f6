/*
 * Loads a title's detail and watch progress at the same time, falling back to the signed-in
 * downloads snapshot for detail, and then starts the main versions fetch, the season fetch and the
 * recommendations. Detail and ProgressRows feed the derived state: Seasons and Latest give
 * CurrentEpisode, and CurrentEpisode drives ShownSeason, MainSourceTarget and Verb. Two
 * SourcesLoaders share the api. Main follows what Play would start, and Panel serves any other
 * target opened in the version panel, with PanelLoader choosing between them. MainSourceTarget
 * stays null until ProgressRows has loaded, so LoadAsync must run before versions can be fetched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;

namespace Gardanor.Screens;

/// <summary>
/// The state behind a title's detail page: the title detail, its watch progress and the season
/// behind the episode rows, plus the player wiring for playing what's showing.
/// </summary>
public sealed partial class DetailModel : ObservableObject
{
    private readonly GardanorApi api;

    public TitleRef Ref { get; }
    public SourcesLoader Main { get; }
    public SourcesLoader Panel { get; }

    [ObservableProperty] private MediaDetail? detail;
    [ObservableProperty] private bool failed;
    [ObservableProperty] private bool offline;
    [ObservableProperty] private IReadOnlyList<MediaItem> recommendations = Array.Empty<MediaItem>();

    /// <summary>The season the episode panel is on, set by the user; null follows the
    /// next-up season.</summary>
    [ObservableProperty] private int? chosenSeason;

    /// <summary>The target the version panel is showing, null while it's closed.</summary>
    [ObservableProperty] private PlayTarget? panelTarget;

    /// <summary>A versions label the page froze against flicker, null when unfrozen.</summary>
    [ObservableProperty] private string? frozenLabel;

    /// <summary>Progress rows of this title; null until the first load.</summary>
    [ObservableProperty] private IReadOnlyList<WatchProgress>? progressRows;

    /// <summary>The season behind the episode rows showing, null until it arrives or for movies.</summary>
    [ObservableProperty] private SeasonDetail? seasonData;

    public DetailModel(TitleRef title, GardanorApi api)
    {
        Ref = title;
        this.api = api;
        Main = new SourcesLoader(api);
        Panel = new SourcesLoader(api);
    }

    /// <summary>
    /// Any category other than Movie counts as a show.
    /// </summary>
    public bool IsShow => Ref.Category != MediaCategory.Movies;

    public string Title => Detail?.Title ?? Ref.Title;

    /// <summary>Title detail and watch progress together, falling back to a downloaded copy;
    /// then the season behind the episode rows, then the recommendations.</summary>
    public async Task LoadAsync()
    {
        // Both calls start before either is awaited, so they run at the same time. Safe turns an
        // ApiException into null, so WhenAll does not throw for an API failure.
        var detailTask = Safe(() => api.GetTitle(Ref.Category, Ref.TmdbId));
        var progressTask = Safe(() => api.ListProgress(Ref.Category, Ref.TmdbId, 200));
        await Task.WhenAll([detailTask, progressTask]);

        // The snapshot is read only when the online detail came back null. Offline is set only
        // when that fallback was used, and Failed is set when neither source had the title.
        var offlineDetail = detailTask.Result is not null
            ? null
            : Graph.SignedIn?.Downloads.Snapshot(Ref.Category, Ref.TmdbId)?.Detail;
        Offline = offlineDetail is not null;
        Detail = detailTask.Result ?? offlineDetail;
        Failed = Detail is null;
        // A failed progress call still gives an empty list rather than null, so MainSourceTarget
        // becomes available after the first load.
        ProgressRows = progressTask.Result ?? new List<WatchProgress>();

        // Main is ensured as soon as its target is known, before the season and recommendations
        // arrive.
        if (MainSourceTarget is { } target) Main.Ensure(target);

        // Recommendations start before the season load, so both requests run together; the result
        // is awaited last.
        var recommendations = Safe(() => api.GetRecommendations(Ref.Category, Ref.TmdbId));
        await LoadSeasonAsync();
        Recommendations = await recommendations ?? new List<MediaItem>();
    }

    // a failed call counts as not loaded, never as a reason to fail the ones that did
    private static async Task<T?> Safe<T>(Func<Task<T>> call) where T : class
    {
        // Only ApiException is caught; any other exception still reaches the caller. The class
        // constraint makes null a valid result.
        try
        {
            return await call();
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>The key of the title's trailer, a Trailer ahead of any other clip.</summary>
    public string? TrailerKey =>
        (Detail?.Videos?.FirstOrDefault(video => video.Type == "Trailer") ?? Detail?.Videos?.FirstOrDefault())?.Key;

    /// <summary>The fact lines of the info block, in panel order, empty while nothing has loaded.</summary>
    public IReadOnlyList<(string label, string value)> Facts
    {
        get
        {
            if (Detail is not { } detail) return Array.Empty<(string, string)>();
            var facts = new List<(string label, string value)>();
            // For a show with SeasonCount 3 this adds ("Seasons", "3"). A movie gets a Runtime
            // line instead, and only when Format.Runtime returns a value.
            if (IsShow) { if (detail.SeasonCount is { } seasons) facts.Add(("Seasons", seasons.ToString())); }
            else { if (Format.Runtime(detail.RuntimeMinutes) is { } runtime) facts.Add(("Runtime", runtime)); }
            if (Format.Year(detail.ReleaseDate) is { } year) facts.Add((IsShow ? "First aired" : "Released", year));
            // Each credit gives one line: its role, then its names joined with ", ".
            foreach (var credit in detail.Credits) facts.Add((credit.Role, string.Join(", ", credit.Names)));
            return facts;
        }
    }

    public async Task RefreshProgressAsync()
    {
        var rows = await Safe(() => api.ListProgress(Ref.Category, Ref.TmdbId, 200));
        // On failure the previous rows are kept. Main is ensured again, and the shown season
        // loaded, because new progress can move the current episode to another season.
        ProgressRows = rows ?? ProgressRows;
        if (MainSourceTarget is { } target) Main.Ensure(target);
        await LoadSeasonAsync();
    }

    /// <summary>
    /// Season 0 and seasons with no episodes are left out, so they are never picked as the first
    /// season or the next one.
    /// </summary>
    public IReadOnlyList<SeasonSummary> Seasons =>
        Detail?.Seasons?.Where(season => season.SeasonNumber > 0 && season.EpisodeCount > 0).ToList()
        ?? new List<SeasonSummary>();

    /// <summary>
    /// Takes the first episode row in list order; rows with Season 0 belong to the movie.
    /// </summary>
    private WatchProgress? Latest => ProgressRows?.FirstOrDefault(row => row.Season > 0);

    public WatchProgress? Progress(int season, int episode) =>
        ProgressRows?.FirstOrDefault(row => row.Season == season && row.Episode == episode);

    /// <summary>The episode Play should pick up: latest progress, finished steps an episode
    /// forward, or the first episode of the first season for a show with nothing yet.</summary>
    public EpisodeRef? CurrentEpisode
    {
        get
        {
            // Suppose the latest row is S2E10, completed, and season 2 has 10 episodes. If season
            // 3 is listed the result is S3E1; if it isn't, the result is S2E10 with no resume
            // point. A completed S2E5 would give S2E6.
            if (!IsShow || Seasons.FirstOrDefault() is not { } firstSeason) return null;
            if (Latest is not { } row) return new EpisodeRef(firstSeason.SeasonNumber, 1, null);
            if (!row.Completed) return new EpisodeRef(row.Season, row.Episode, row.PositionSeconds);
            if (Seasons.FirstOrDefault(s => s.SeasonNumber == row.Season) is { } season && row.Episode < season.EpisodeCount)
                return new EpisodeRef(row.Season, row.Episode + 1, null);
            if (Seasons.FirstOrDefault(s => s.SeasonNumber == row.Season + 1) is { } next)
                return new EpisodeRef(next.SeasonNumber, 1, null);
            return new EpisodeRef(row.Season, row.Episode, null); // the last episode, finished
        }
    }

    /// <summary>The season behind the episode rows showing - chosen, else next up.</summary>
    public int? ShownSeason => ChosenSeason ?? CurrentEpisode?.Season;

    /// <summary>
    /// Fire and forget. Setting the value back to null returns the panel to the next-up season.
    /// </summary>
    partial void OnChosenSeasonChanged(int? value) => _ = LoadSeasonAsync();

    private async Task LoadSeasonAsync()
    {
        // Nothing is fetched when the season already shown matches.
        if (IsShow && ShownSeason is { } season && SeasonData?.SeasonNumber != season)
        {
            var loaded = await Safe(() => api.GetSeason(Ref.Category, Ref.TmdbId, season));
            // Downloaded seasons are keyed by the season number as an invariant-culture string.
            loaded ??= Graph.SignedIn?.Downloads.Snapshot(Ref.Category, Ref.TmdbId)?.Seasons
                .GetValueOrDefault(season.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The result is applied only if the same season is still shown, so a slow reply for an
            // earlier choice can't replace a later one.
            if (ShownSeason == season) SeasonData = loaded;
            // Every season that loads is handed to Downloads.Remember together with the current
            // detail.
            if (loaded is not null && Detail is not null) Graph.SignedIn?.Downloads.Remember(loaded, Detail);
        }
    }

    /// <summary>
    /// Gives a name only when SeasonData is the episode's season; otherwise null.
    /// </summary>
    public string? EpisodeName(EpisodeRef episode) =>
        SeasonData?.SeasonNumber == episode.Season
            ? SeasonData.Episodes.FirstOrDefault(e => e.EpisodeNumber == episode.Episode)?.Name
            : null;

    /// <summary>
    /// Only an unfinished season-0 row counts, so a movie watched to the end shows Play again.
    /// </summary>
    public WatchProgress? MovieProgress => IsShow ? null : ProgressRows?.FirstOrDefault(row => row.Season == 0 && !row.Completed);

    /// <summary>
    /// An episode resumes at its own ResumeAt. A null episode means the movie, which resumes from
    /// MovieProgress.
    /// </summary>
    public PlayTarget Target(EpisodeRef? episode) => new(
        Ref.Category, Ref.TmdbId, Title,
        episode?.Season, episode?.Episode, episode is null ? null : EpisodeName(episode),
        episode is not null ? episode.ResumeAt : MovieProgress?.PositionSeconds,
        Detail?.BackdropUrl);

    /// <summary>The target a fetch of this title's versions should run on, null until it's known.</summary>
    private SourceTarget? MainSourceTarget
    {
        get
        {
            // No target until progress is known, because for a show the episode depends on it.
            if (ProgressRows is null) return null;
            if (!IsShow) return new SourceTarget(Ref.Category, Ref.TmdbId);
            return CurrentEpisode is { } episode ? new SourceTarget(Ref.Category, Ref.TmdbId, episode.Season, episode.Episode) : null;
        }
    }

    /// <summary>The Play button's text: Resume when there's progress to pick up, with the
    /// episode code for a show.</summary>
    public string Verb
    {
        get
        {
            // An unfinished episode gives "Resume" plus its episode code. A next or first episode
            // has no ResumeAt and gives "Play" plus the code.
            if (IsShow) return CurrentEpisode is { } episode
                ? (episode.ResumeAt is not null ? "Resume" : "Play") + " " + Format.EpisodeCode(episode.Season, episode.Episode)
                : "Play";
            return MovieProgress is not null ? "Resume" : "Play";
        }
    }

    /// <summary>Freezes the label the first time the count is known, so the Play button doesn't flicker.</summary>
    public void UpdateFrozenLabel()
    {
        // Freezes only once Main has a target and has finished loading. The label then stays until
        // AfterPickChange clears it.
        if (FrozenLabel is null && Main.Target is not null && !Main.Loading)
            FrozenLabel = Main.Best is { } best ? Versions.Label(best) : "No versions yet";
    }

    // the version panel rides the main list while its target matches
    public bool PanelUsesMain => PanelTarget is { } target && Main.Target is { } mainTarget && target.SourceTarget == mainTarget;
    public SourcesLoader PanelLoader => PanelUsesMain ? Main : Panel;

    /// <summary>Opens the panel on the episode's or the movie's player target, loading its
    /// versions unless the main list already holds them.</summary>
    public void OpenVersions(EpisodeRef? episode)
    {
        var target = Target(episode);
        // Panel loads only when the target differs from Main's, because in that case PanelUsesMain
        // is false and PanelLoader reads Panel.
        if (target.SourceTarget != Main.Target) Panel.Load(target.SourceTarget, force: false);
        PanelTarget = target;
    }

    /// <summary>After the title's pick changes: unfreezes the label and reloads the main list,
    /// and the panel's own list when it has one.</summary>
    public void AfterPickChange()
    {
        // Unfreezing first lets the next UpdateFrozenLabel take the reloaded best version.
        FrozenLabel = null;
        Main.Reload();
        // Panel is reloaded only when it holds its own target; otherwise Main's reload already
        // covers it.
        if (!PanelUsesMain) Panel.Reload();
    }

    public async void ForgetPick()
    {
        // The success toast and AfterPickChange run only after the pick is cleared. On an
        // ApiException the lists and the frozen label stay as they were.
        try
        {
            await api.ClearTitlePick(Ref.Category, Ref.TmdbId);
            Graph.Toasts.Show("Your pick is forgotten");
            AfterPickChange();
        }
        catch (ApiException)
        {
            Graph.Toasts.Show("Could not forget the pick");
        }
    }
}
