/*
 * Holds the state of a search overlay: the query, filters and fetched data decide which list the
 * computed Rows property returns, and each change raises a property change for Rows so the view
 * rebuilds. Text edits go through QueryChanged, which either debounces a search across all
 * sections or hands off to BrowseFirstPage once any filter is set, and LoadMore appends later
 * browse pages. A shared sequence counter is bumped per request, and each awaited response is
 * dropped if the counter has moved on. Highlight moves settle before setting Preview, which for
 * movies also starts a cached best-version lookup announced through VersionsChanged.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;
using Gardanor.Data;

namespace Gardanor.Screens;

/// The Ctrl+K overlay model: the little magic spell. No query shows recent
/// searches and trending; two or more letters hit the catalog across every
/// section at once. The most confident match rides in a section of its own up
/// at the top; the rest are grouped under their own headers — Movies, Series,
/// Anime, People. Arrows move a highlight through the flattened rows; the
/// synopsis panel on the right follows the highlight after a short settle, so
/// sweeping the list doesn't hammer the API.
public sealed partial class SearchModel : ObservableObject
{
    /// <summary>
    /// Every fetch in the model goes through this client.
    /// </summary>
    GardanorApi api;

    [ObservableProperty]
    bool isOpen;

    [ObservableProperty]
    string query;

    /// <summary>
    /// Replaced only by a search that succeeded and is still current, so a failed request leaves
    /// the previous results on screen.
    /// </summary>
    [ObservableProperty]
    SearchResults results;

    [ObservableProperty]
    bool searching;

    [ObservableProperty]
    IReadOnlyList<string> recent;

    [ObservableProperty]
    IReadOnlyList<MediaItem> trending;

    /// Index of the highlighted row in [Rows]; ↑/↓ move it.
    [ObservableProperty]
    int active;

    /// What the synopsis panel shows — the highlighted title. Lags the highlight by one settle.
    [ObservableProperty]
    SearchItem preview;

    /// Structured filters. First advanced interaction quietly switches the
    /// overlay from "magic spell" to "browse mode" — when filters are non-empty
    /// the body is a grid of catalogue results, not the search rows.
    [ObservableProperty]
    SearchFilters filters;

    /// Result of the latest browse-mode page. Null until the user opens the
    /// filters or the filter set crosses "is empty → non-empty".
    [ObservableProperty]
    BrowseResult browsed;

    /// Who fires when the best-version map changes — the synopsis panel listens
    /// so its R chip can appear once a version's been resolved.
    public event System.Action VersionsChanged;

    /// <summary>
    /// Keys in the form "category:id", matching the filter in Rows; null until LoadWatched
    /// succeeds, and Rows treats null as nothing watched.
    /// </summary>
    HashSet<string> watched;
    /// <summary>
    /// Set while a next-page fetch runs so LoadMore never starts a second one.
    /// </summary>
    bool loadingMore;
    /// <summary>
    /// A null value marks a lookup that has started or failed, so the same title is never fetched
    /// twice.
    /// </summary>
    readonly Dictionary<string, StreamSource> versions = new();
    /// <summary>
    /// Bumped by QueryChanged and BrowseFirstPage; async work captures it and compares after each
    /// await to detect a newer request.
    /// </summary>
    int sequence;
    /// <summary>
    /// Cancelled by every query change, which aborts both the pending debounce delay and the
    /// delayed Searching flag.
    /// </summary>
    System.Threading.CancellationTokenSource debounce;
    System.Threading.CancellationTokenSource settle;

    public SearchModel(GardanorApi api)
    {
        this.api = api;
        // Backing fields are set directly so the generated change hooks, and with them a search,
        // do not run during construction.
        query = "";
        recent = [];
        trending = [];
        filters = new SearchFilters();
    }

    /// <summary>
    /// All length thresholds use the trimmed text, so "  a " counts as a single letter.
    /// </summary>
    string Trimmed => Query.Trim();

    /// Rows flattened across the sections. With at least two characters to
    /// search it's the section with the single most confident match on top,
    /// then up to six titles each under its own group header for Movies,
    /// Series, Anime; then people. The filterless single-letter state is the
    /// magic spell — recent searches, then the week's most watched — and when
    /// any filter is active the body becomes a grid of rated title rows built from
    /// the catalogue endpoint.
    public IReadOnlyList<Row> Rows
    {
        get
        {
            // Rebuilt on every read; ActiveRow, NoResults and Move each rebuild the list again.
            var text = Trimmed;
            if (Filters.Any)
            {
                var browse = Browsed;
                if (browse is null) return [];
                // Every browse row shares one header built from the server's total, which still
                // counts titles hidden by the watched filter below.
                var title = SearchFilters.TitleCount(browse.Total);
                return browse.Items
                    .Where(item => !Filters.HideWatched || watched is null || !watched.Contains($"{item.Category.Wire()}:{item.Id}"))
                    .Select(item => (Row)new Row.Title(Gardanor.Screens.SearchItem.Of(item), title, Rated: true))
                    .ToList();
            }
            // Under two letters the rows come from local data only: up to 3 recent queries, then
            // up to 6 trending titles, both narrowed by the typed text; an empty needle keeps
            // everything, so "d" shows only entries containing a d.
            if (text.Length < 2)
            {
                var needle = text.ToLowerInvariant();
                return Recent.Where(q => needle.Length == 0 || q.Contains(needle, System.StringComparison.OrdinalIgnoreCase))
                        .Take(3).Select(q => (Row)new Row.Recent(q))
                    .Concat(Trending.Where(item => needle.Length == 0 || item.Title.Contains(needle, System.StringComparison.OrdinalIgnoreCase))
                        .Take(6).Select(item => (Row)new Row.Title(Gardanor.Screens.SearchItem.Of(item), "Trending this week")))
                    .ToList();
            }
            var results = Results;
            if (results is null) return [];
            var rows = new List<Row>();
            // The top match goes first; with every section full the list holds at most 1 + 4 × 6 =
            // 25 rows.
            if (results.Top is { } top) rows.Add(new Row.Title(Gardanor.Screens.SearchItem.Of(top), "Top result"));
            rows.AddRange(results.Movies.Take(6).Select(hit => (Row)new Row.Title(Gardanor.Screens.SearchItem.Of(hit), "Movies")));
            rows.AddRange(results.Shows.Take(6).Select(hit => (Row)new Row.Title(Gardanor.Screens.SearchItem.Of(hit), "Series")));
            rows.AddRange(results.Animes.Take(6).Select(hit => (Row)new Row.Title(Gardanor.Screens.SearchItem.Of(hit), "Anime")));
            rows.AddRange(results.People.Take(6).Select(person => (Row)new Row.Person(person)));
            return rows;
        }
    }

    /// A selectable row. Every section is sized so no single kind floods the
    /// list — the spell shows at most a handful of each. Exhaustive on purpose.
    public abstract record Row(string Group)
    {
        /// A remembered query.
        public sealed record Recent(string Query) : Row("Recent");

        /// A movie, series or anime — [InGroup] keeps the little header above it;
        /// [Rated] tells the row to fetch and show the best source's video score.
        public sealed record Title(SearchItem Item, string InGroup, bool Rated = false) : Row(InGroup);

        /// Someone from TMDB's person index.
        public sealed record Person(SearchPerson Value) : Row("People");
    }

    /// The highlighted row, or null on an empty list.
    public Row ActiveRow => Active >= 0 && Active < Rows.Count ? Rows[Active] : null;

    /// The spell found nothing — the body says so instead of being blank.
    /// Browse mode uses the same flag for its empty state.
    public bool NoResults => Filters.Any
        ? Browsed is not null && Rows.Count == 0 && !Searching
        : Trimmed.Length >= 2 && Results is not null && Rows.Count == 0 && !Searching;

    /// First load to come back for this browse — the grid shows a few card
    /// skeletons instead of a blank panel.
    public bool FirstBrowse => Filters.Any && Browsed is null;

    /// Reads the completed watch progress so browse mode can hide the
    /// titles the user has already finished. Failure is silent — the filter just
    /// won't apply until the next reload.
    async void LoadWatched()
    {
        try
        {
            // Reads at most 200 progress entries, so finished titles beyond those are never
            // hidden.
            var progress = await api.ListProgress(null, null, 200);
            watched = progress
                .Where(p => p.Completed)
                .Select(p => $"{p.Category.Wire()}:{p.TmdbId}")
                .ToHashSet();
            // Notifying Rows makes an active hide-watched filter take effect once the set arrives.
            OnPropertyChanged(nameof(Rows));
        }
        catch (ApiException) { }
    }

    /// Fetch the next browse page on scroll near the end — idempotent while a
    /// page is in flight.
    public async void LoadMore()
    {
        if (!Filters.Any) return;
        var browse = Browsed;
        // Stops at the last page, before the first page exists, or while a page is already
        // loading.
        if (browse is null || browse.Page >= browse.TotalPages || loadingMore) return;
        loadingMore = true;
        // Captured so a keystroke or filter change during the await can be detected.
        var mine = sequence;
        try
        {
            var page = await Browse(Trimmed, browse.Page + 1);
            // A keystroke moved on meanwhile, or the filters / browse result were reset — drop the page.
            if (mine != sequence || Browsed != browse) return;
            // seen.Add returns false for a category and id already listed, so a title repeated on
            // a later page is appended only once.
            var seen = browse.Items.Select(i => (i.Category, i.Id)).ToHashSet();
            // The with-copy keeps Total from the first page and only moves the paging position
            // forward.
            Browsed = browse with
            {
                Items = [.. browse.Items, .. page.Results.Where(i => seen.Add((i.Category, i.Id)))],
                Page = page.Page,
                TotalPages = page.TotalPages,
            };
            OnPropertyChanged(nameof(Rows));
        }
        catch (ApiException) { } finally { loadingMore = false; }
    }

    /// <summary>
    /// Empty text is sent as null and genres as one comma-joined string of wire names, so two
    /// genres become "a,b".
    /// </summary>
    System.Threading.Tasks.Task<BrowsePage> Browse(string text, int page) =>
        api.BrowseCatalog(
            Filters.Type,
            text.Length > 0 ? text : null,
            Filters.YearFrom,
            Filters.YearTo,
            Filters.Genres.Count > 0 ? string.Join(',', Filters.Genres.Select(g => g.Wire())) : null,
            Filters.MinRating,
            Filters.Length,
            Filters.Language,
            Filters.Sort,
            page);

    /// <summary>
    /// Every edit of the input takes the debounced path.
    /// </summary>
    partial void OnQueryChanged(string value) => QueryChanged();

    /// User filter changed. Skips the debounce — a filter pick is discrete,
    /// no need to wait for typing to settle.
    partial void OnFiltersChanged(SearchFilters value)
    {
        // Clearing all filters drops the grid so that FirstBrowse is true again the next time a
        // filter is set.
        if (!value.Any) Browsed = null;
        // The watched set is fetched lazily, and only while it has not been loaded yet.
        if (value.HideWatched && watched is null) LoadWatched();
        QueryChanged(immediate: true);
    }

    /// Raycast opens on the spell (recent searches, trending), not a cleared
    /// input — the input keeps its query so reopening mid-thought is free.
    public async void Open()
    {
        IsOpen = true;
        // Recent searches are read again from settings on each open.
        Recent = LocalSettings.RecentSearches;
        // Re-runs the highlight so the panel follows whichever row is now first.
        HighlightChanged();
        // Trending is fetched only while empty; a failure leaves it empty, so the next Open tries
        // again.
        if (Trending.Count == 0)
        {
            try
            {
                var shelves = await api.GetHomeShelves(HomeFilter.All);
                Trending = shelves.Popular;
                OnPropertyChanged(nameof(Rows));
                HighlightChanged();
            }
            catch (ApiException) { }
        }
    }

    public void Close() => IsOpen = false;

    public void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    /// ↑/↓, wrapping.
    public void Move(int delta)
    {
        var count = Rows.Count;
        if (count == 0) return;
        // Wraps both ways: with 5 rows, Active 0 and delta -1 gives (0 - 1 + 5) % 5 = 4.
        Active = (Active + delta + count) % count;
        HighlightChanged();
    }

    /// Enter on a query: remember it, most recent first and deduped, for next
    /// time the spell opens.
    public void RememberQuery()
    {
        var text = Trimmed;
        if (text.Length < 2) return;
        // The new query goes first and any case-insensitive duplicate is removed: ["Dune",
        // "alien"] plus "Alien" gives ["Alien", "Dune"], capped at 8 entries.
        Recent = new[] { text }.Concat(LocalSettings.RecentSearches.Where(q => !q.Equals(text, System.StringComparison.OrdinalIgnoreCase)))
            .Take(8).ToList();
        LocalSettings.RecentSearches = Recent;
    }

    /// The resolved best version of a title, for the panel's R chip.
    public StreamSource BestVersion(SearchItem item) => versions.GetValueOrDefault(item.Key);

    /// Debounce 180ms, one in flight; drop anything that lands after the next
    /// keystroke bumps the sequence. After another 150ms add the "Searching…"
    /// line — so fast results replace straight from the spell, slow ones say
    /// what's happening without flickering on every keystroke.
    async void QueryChanged(bool immediate = false)
    {
        // The highlight resets before any work because the row list is about to change.
        Active = 0;
        debounce?.Cancel();
        var text = Trimmed;
        // Raised before the debounce so the local list under two letters narrows on every
        // keystroke.
        OnPropertyChanged(nameof(Rows));
        if (Filters.Any)
        {
            await BrowseFirstPage(text, immediate);
            return;
        }
        // Short text never reaches the server; the local list already shown is the whole answer,
        // so a search for longer text still in flight is dropped.
        if (text.Length < 2)
        {
            sequence++;
            Searching = false;
            HighlightChanged();
            return;
        }
        // Each debounced search claims a new sequence number; results for an older number are
        // discarded.
        var mine = ++sequence;
        debounce = new System.Threading.CancellationTokenSource();
        var cancel = debounce.Token;
        try { await System.Threading.Tasks.Task.Delay(180, cancel); }
        catch (System.OperationCanceledException) { return; }
        // Not awaited: after another 150ms the continuation sets Searching on the UI context,
        // unless a newer keystroke or an arriving response cancels the token first, so the line
        // only appears for slower responses.
        System.Threading.Tasks.Task.Delay(150, cancel).ContinueWith(
            _ => { if (mine == sequence) Searching = true; },
            cancel,
            System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
            System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        SearchResults found = null;
        // An API failure leaves found null and keeps the previous results.
        try { found = await api.SearchAll(text); }
        catch (ApiException) { }
        if (mine != sequence) return;
        // Cancels the pending Searching timer so the line cannot appear after the response.
        debounce.Cancel();
        Searching = false;
        if (found is not null)
        {
            Results = found;
            Active = 0;
            OnPropertyChanged(nameof(Rows));
            HighlightChanged();
        }
        // Raised even on failure so the empty-state text reflects the current Results.
        OnPropertyChanged(nameof(NoResults));
    }

    /// First page of catalogue filter results. Keeps the existing [Browsed]
    /// list visible while the request is in flight — same trick the search
    /// path uses, so a filter scroll doesn't blank out between requests.
    async System.Threading.Tasks.Task BrowseFirstPage(string text, bool immediate)
    {
        var mine = ++sequence;
        debounce = new System.Threading.CancellationTokenSource();
        var cancel = debounce.Token;
        // Filter picks pass immediate and skip the 180ms wait.
        if (!immediate)
        {
            try { await System.Threading.Tasks.Task.Delay(180, cancel); }
            catch (System.OperationCanceledException) { return; }
        }
        // The Searching line is only scheduled over an existing grid; the first load shows the
        // FirstBrowse skeletons instead.
        if (Browsed is not null)
        {
            System.Threading.Tasks.Task.Delay(150, cancel).ContinueWith(
                _ => { if (mine == sequence) Searching = true; },
                cancel,
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion,
                System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }
        BrowsePage page = null;
        try { page = await Browse(text, 1); }
        catch (ApiException) { }
        if (mine != sequence) return;
        debounce.Cancel();
        Searching = false;
        // On failure the previous grid stays; without one an empty page 1 of 1 is stored, which
        // makes NoResults true and stops LoadMore.
        Browsed = page is not null
            ? new BrowseResult(page.Results, page.TotalResults, page.Page, page.TotalPages)
            : (Browsed ?? new BrowseResult([], 0, 1, 1));
        Active = 0;
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(NoResults));
        HighlightChanged();
    }

    /// Pause on a row 120ms, then show it in the panel.
    async void HighlightChanged()
    {
        settle?.Cancel();
        // Only title rows preview; a recent or person row cancels the pending settle but leaves
        // the old Preview in place.
        var item = (ActiveRow as Row.Title)?.Item;
        if (item is null) return;
        settle = new System.Threading.CancellationTokenSource();
        try { await System.Threading.Tasks.Task.Delay(120, settle.Token); }
        catch (System.OperationCanceledException) { return; }
        Preview = item;
        // Only movies trigger the version lookup.
        if (item.Category == MediaCategory.Movies) LoadBestVersion(item);
    }

    /// Movies only — the panel's R chip. A failed lookup simply omits the chip;
    /// nothing else about the panel hangs on it.
    async void LoadBestVersion(SearchItem item)
    {
        if (versions.ContainsKey(item.Key)) return;
        // The placeholder is written before the await so a second highlight of the same title
        // during the lookup does not start another.
        versions[item.Key] = null;
        try
        {
            var list = await Gardanor.Play.SourceLookup.LoadAsync(
                new Gardanor.Play.SourceTarget(item.Category, item.Id, null, null), api);
            // The first source in the returned list is stored as the best one, or null when the
            // list is empty.
            versions[item.Key] = list.Sources.FirstOrDefault();
            VersionsChanged?.Invoke();
        }
        catch (System.Exception) { }
    }

    /// The browse items loaded so far, the total match count and the paging position.
    public sealed record BrowseResult(
        IReadOnlyList<MediaItem> Items,
        int Total,
        int Page,
        int TotalPages);
}
