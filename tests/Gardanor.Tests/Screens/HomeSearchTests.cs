// Home's shelves, Continue watching and For you tonight, and the search palette's model, against the stand-in.
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Screens;

using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Screens;

public class HomeSearchTests
{
    [Fact]
    public async Task ShelvesFollowTheFilter()
    {
        await TestUser.SignInAsync();
        var model = new HomeModel(Graph.Api);
        // Shown is re-read on each call, so every Until poll sees the shelves of the latest fetch,
        // merged across Popular and New releases into their distinct categories.
        IEnumerable<MediaCategory> Shown() => model.Shelves.Popular.Concat(model.Shelves.NewReleases).Select(item => item.Category).Distinct();

        await model.LoadAsync();
        Assert.False(model.ShelvesFailed);
        // More than one category before filtering is what gives the later animes-only result its
        // meaning.
        Assert.True(Shown().Count() > 1);

        // The filter row sets Filter, which fetches the shelves again by itself.
        model.Filter = HomeFilter.Animes;
        // Nothing here awaits the refetch, so Until polls until every shown item is an anime.
        await Until(() => Shown().SequenceEqual([MediaCategory.Animes]));
    }

    [Fact]
    public async Task RemovingAContinueItemHidesItAndUndoBringsItBack()
    {
        await TestUser.SignInAsync();
        var movie = (await Graph.Api.GetHomeShelves(HomeFilter.Movies)).Popular[0];
        // Saving 600 of 6000 seconds leaves the film partly watched, which is what puts it in
        // Continue watching.
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = movie.Category, TmdbId = movie.Id, PositionSeconds = 600, DurationSeconds = 6000 });
        var model = new HomeModel(Graph.Api);
        await model.LoadContinuingAsync();
        var item = Assert.Single(model.ContinueItems, i => i.TmdbId == movie.Id);
        var failed = false;

        // Remove hides the item in the model at once and returns the undo. The callback flips
        // failed, which must still be false at the end.
        var undo = model.Remove(item, () => failed = true);
        Assert.DoesNotContain(model.ContinueItems, i => i.TmdbId == movie.Id);
        // The removal reaches the backend without being awaited, so the backend's list is polled
        // until the film is gone.
        await Until(async () => !(await Graph.Api.GetContinueWatching()).Any(i => i.TmdbId == movie.Id));

        undo();
        // Undo puts the item back in the model before the backend has it, so this check needs no
        // wait.
        Assert.Contains(model.ContinueItems, i => i.TmdbId == movie.Id);
        await Until(async () => (await Graph.Api.GetContinueWatching()).Any(i => i.TmdbId == movie.Id));
        Assert.False(failed);
    }

    [Fact]
    public async Task TonightComesFromTheLibraryLeavingOutWhatContinueWatchingShows()
    {
        await TestUser.SignInAsync();
        var movies = (await Graph.Api.GetHomeShelves(HomeFilter.Movies)).Popular.Take(2).ToList();
        foreach (var movie in movies)
            await Graph.Api.AddToWatchLater(new AddToWatchLaterBody { Category = movie.Category, TmdbId = movie.Id });
        // Only the first queued film gets progress, so it is the one Continue watching also shows.
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = movies[0].Category, TmdbId = movies[0].Id, PositionSeconds = 600, DurationSeconds = 6000 });
        var library = new LibraryModel(Graph.Api, Graph.Toasts);
        var home = new HomeModel(Graph.Api);
        // The library and the Continue watching row load side by side. The filter below needs
        // both.
        await Task.WhenAll(library.RefreshAsync(), home.LoadContinuingAsync());

        var tonight = library.Library!.Tonight;
        Assert.Equal(movies.Select(m => m.Id), tonight.Select(t => t.TmdbId));
        // The chip reads "Next up" for the queued film that has progress and "In your queue" for
        // the untouched one.
        Assert.Equal(["Next up", "In your queue"], tonight.Select(SavedWording.Chip));
        // HomeView drops a pick whose "wire:tmdbId" is a HomeModel.Key of Continue watching.
        var continuing = home.ContinueItems.Select(HomeModel.Key).ToHashSet();
        // Building the same "wire:tmdbId" key for each pick and dropping those found among
        // Continue watching leaves only the second film.
        Assert.Equal([movies[1].Id], tonight.Where(t => !continuing.Contains($"{t.Category.Wire()}:{t.TmdbId}")).Select(t => t.TmdbId));
    }

    [Fact]
    public async Task TextSearchGivesRowsGroupedUnderTheirHeaders()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        var title = (await Graph.Api.GetHomeShelves(HomeFilter.All)).Popular[0].Title;
        // The longest word of a popular title makes a query that should at least match that title.
        var word = title.Split(' ').MaxBy(w => w.Length)!;
        var model = new SearchModel(Graph.Api);

        model.Query = word;
        await Until(() => model.Results is not null);

        var rows = model.Rows;
        Assert.Equal("Top result", Assert.IsType<SearchModel.Row.Title>(rows[0]).Group);
        // Each header once, in the palette's order, with at most six rows under it.
        string[] order = ["Top result", "Movies", "Series", "Anime", "People"];
        // Consecutive rows with the same group collapse to one entry. A header that came back
        // after another group would appear twice and fail the next check.
        var groups = rows.Select(r => r.Group).Where((g, i) => i == 0 || rows[i - 1].Group != g).ToList();
        // The palette order filtered to the groups present must equal the collapsed list, so each
        // header appears once and in that order.
        Assert.Equal(order.Where(groups.Contains), groups);
        Assert.All(rows.GroupBy(r => r.Group), g => Assert.InRange(g.Count(), 1, 6));
        // Match gives the start and length of the highlighted span. At least one title's span must
        // spell the query, ignoring case.
        Assert.Contains(rows.OfType<SearchModel.Row.Title>(), r => r.Item.Match is { } m
            && r.Item.Title.Substring(m.Start, m.Length).Equals(word, StringComparison.OrdinalIgnoreCase));
        Assert.False(model.NoResults);

        model.Query = "zzqx";
        // Setting Query starts a new search, and NoResults is polled because that search is not
        // awaited.
        await Until(() => model.NoResults);
    }

    [Fact]
    public async Task BrowsingWithFiltersPagesOnWithoutRepeats()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        var model = new SearchModel(Graph.Api);

        model.Filters = new SearchFilters().WithType(BrowseType.Movies) with { Sort = BrowseSort.Newest };
        await Until(() => model.Browsed is not null);
        var first = model.Browsed;
        Assert.All(model.Rows, r => Assert.Equal(MediaCategory.Movies, Assert.IsType<SearchModel.Row.Title>(r).Item.Category));
        var years = first.Items.Select(i => i.ReleaseDate).ToList();
        // Release dates are compared as strings in ordinal order, and the first page must already
        // be sorted newest first in that order.
        Assert.Equal(years.OrderByDescending(y => y, StringComparer.Ordinal), years);
        Assert.True(first.TotalPages > 1);

        model.LoadMore();
        await Until(() => model.Browsed.Page == 2);
        var items = model.Browsed.Items;
        Assert.True(items.Count > first.Items.Count);
        // Across both pages no (category, id) pair may repeat.
        Assert.Equal(items.Count, items.Select(i => (i.Category, i.Id)).Distinct().Count());
        // Paging must leave the reported total unchanged.
        Assert.Equal(first.Total, model.Browsed.Total);

        // Hide watched leaves out a finished film, not one only started.
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = MediaCategory.Movies, TmdbId = 1001, PositionSeconds = 1200, DurationSeconds = 7080 });
        // 7080 of 7080 seconds makes film 1004 finished, while 1200 of 7080 leaves film 1001 only
        // started.
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = MediaCategory.Movies, TmdbId = 1004, PositionSeconds = 7080, DurationSeconds = 7080 });
        model.Filters = model.Filters with { HideWatched = true };
        // Changing Filters starts browsing over from page 1.
        await Until(() => model.Browsed.Page == 1);
        model.LoadMore();
        // Rows fewer than loaded items shows that Hide watched dropped at least one item from what
        // is shown.
        await Until(() => model.Browsed.Page == 2 && model.Rows.Count < model.Browsed.Items.Count);
        // The cast holds because a movies-only browse yields only title rows.
        var shown = model.Rows.Select(r => ((SearchModel.Row.Title)r).Item.Id).ToList();
        Assert.DoesNotContain(1004, shown);
        Assert.Contains(1001, shown);
    }

    [Fact]
    public void RecentSearchesAreKeptNewestFirstWithoutRepeats()
    {
        var model = new SearchModel(Graph.Api);
        LocalSettings.RecentSearches = ["Dune", "alien"];

        model.Query = "Alien";
        // "Alien" matches the stored "alien" without regard to case, so it replaces that entry and
        // moves to the front.
        model.RememberQuery();
        model.Query = "x";
        // The one-letter query is not kept, as the lists below show.
        model.RememberQuery();

        Assert.Equal(new[] { "Alien", "Dune" }, LocalSettings.RecentSearches);
        Assert.Equal(new[] { "Alien", "Dune" }, model.Recent);
    }
}
