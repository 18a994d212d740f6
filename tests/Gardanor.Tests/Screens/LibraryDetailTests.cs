// The library panel's model and the title page's model, against the stand-in.
using System.Text.Json;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Downloads;
using Gardanor.Play;
using Gardanor.Screens;
using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Screens;

public class LibraryDetailTests
{
    private static async Task<List<MediaItem>> Popular(HomeFilter filter) => (await Graph.Api.GetHomeShelves(filter)).Popular;

    [Fact]
    public async Task FavouriteShowsAtOnceSettlesAndUndoes()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        // A ToastCenter of the test's own lets it read the latest toast and run its Undo action.
        var toasts = new ToastCenter();
        var library = new LibraryModel(Graph.Api, toasts);
        var movie = (await Popular(HomeFilter.Movies))[0];

        library.ToggleFavorite(movie.Category, movie.Id);
        // IsFavorite is true before the backend answers, because the toggle updates the model
        // first.
        Assert.True(library.IsFavorite(movie.Category, movie.Id));
        await Until(() => library.Library?.Favorites.Any(f => f.TmdbId == movie.Id) == true);

        // The action of the last toast undoes the toggle. The model drops the favourite at once,
        // and the backend is polled until it follows.
        toasts.Current!.Action!();
        Assert.False(library.IsFavorite(movie.Category, movie.Id));
        await Until(async () => !(await Graph.Api.GetLibrary()).Favorites.Any(f => f.TmdbId == movie.Id));
    }

    [Fact]
    public async Task WatchLaterKeepsEpisodesApartAndRemoveUndoesInPlace()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        var toasts = new ToastCenter();
        var library = new LibraryModel(Graph.Api, toasts);
        var movies = await Popular(HomeFilter.Movies);
        var show = (await Popular(HomeFilter.Shows))[0];
        // Season 1 episode 2 is a separate Watch later entry from the whole show, which the next
        // two checks confirm.
        var episode = new LaterTarget(show.Category, show.Id, 1, 2);

        library.ToggleWatchLater(episode);
        Assert.True(library.IsInWatchLater(episode));
        Assert.False(library.IsInWatchLater(new LaterTarget(show.Category, show.Id)));
        // The first entry queued is announced as 1st in line.
        Assert.Contains("1st in line", toasts.Current!.Message, StringComparison.Ordinal);
        // Each add is awaited before the next one, so the queue order is fixed as show, first
        // film, second film.
        await Until(() => library.Library?.WatchLater.Count == 1);
        library.ToggleWatchLater(new LaterTarget(movies[0].Category, movies[0].Id));
        await Until(() => library.Library?.WatchLater.Count == 2);
        library.ToggleWatchLater(new LaterTarget(movies[1].Category, movies[1].Id));
        await Until(() => library.Library?.WatchLater.Count == 3);

        // Taking the middle row out removes it at once; Undo puts it back where it stood.
        var middle = new LaterTarget(movies[0].Category, movies[0].Id);
        // Toggling a target already in the queue removes it from the model's list at once, so the
        // count drops without any wait.
        library.ToggleWatchLater(middle);
        Assert.Equal(2, library.Library!.WatchLater.Count);
        Assert.False(library.IsInWatchLater(middle));
        toasts.Current!.Action!();
        // After Undo the backend must hold the film back in the middle, not at the end.
        await Until(async () => (await Graph.Api.GetLibrary()).WatchLater.Select(i => i.TmdbId).SequenceEqual(new[] { show.Id, movies[0].Id, movies[1].Id }));
    }

    [Fact]
    public async Task WatchLaterReordersMovesAndPlaysNext()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        var library = new LibraryModel(Graph.Api, new ToastCenter());
        var movies = (await Popular(HomeFilter.Movies)).Take(3).ToList();
        foreach (var movie in movies)
            await Graph.Api.AddToWatchLater(new AddToWatchLaterBody { Category = movie.Category, TmdbId = movie.Id });
        await library.RefreshAsync();
        int[] Order() => library.Library!.WatchLater.Select(i => i.TmdbId).ToArray();
        var (a, b, c) = (movies[0].Id, movies[1].Id, movies[2].Id);

        // Moving the first row up and the last row down both fall off the ends and change nothing.
        library.Move(library.Library!.WatchLater[0], -1);
        library.Move(library.Library!.WatchLater[2], 1);
        Assert.Equal(new[] { a, b, c }, Order());

        // Moving the first row down by one swaps it with the second.
        library.Move(library.Library!.WatchLater[0], 1);
        Assert.Equal(new[] { b, a, c }, Order());
        await Until(async () => (await Graph.Api.GetLibrary()).WatchLater.Select(i => i.TmdbId).SequenceEqual(new[] { b, a, c }));

        // PlayNext takes the last row, c, to the front, giving c, b, a.
        library.PlayNext(library.Library!.WatchLater[2]);
        // The refresh after the move above may still land first; the new order then follows it.
        await Until(() => Order().SequenceEqual(new[] { c, b, a }));
        await Until(async () => (await Graph.Api.GetLibrary()).WatchLater.Select(i => i.TmdbId).SequenceEqual(new[] { c, b, a }));
    }

    [Fact]
    public async Task UnseenCountsNewFavouritesUntilMarkedSeen()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        var library = new LibraryModel(Graph.Api, new ToastCenter());
        // A film out in the last two weeks is new to a favourite until it is seen.
        var fresh = (await Popular(HomeFilter.Movies)).First(m => SavedWording.DaysUntil(m.ReleaseDate) is <= 0 and > -14);
        await Graph.Api.AddFavorite(new AddFavoriteBody { Category = fresh.Category, TmdbId = fresh.Id });
        await library.RefreshAsync();
        var unseen = library.Unseen;
        Assert.True(unseen > 0);
        // The Unseen count must equal the number of favourites flagged Unseen.
        Assert.Equal(unseen, library.Library!.Favorites.Count(f => f.Unseen));

        // MarkSeen clears the count and the flags in the model at once. The backend is polled
        // below.
        library.MarkSeen();
        Assert.Equal(0, library.Unseen);
        Assert.DoesNotContain(library.Library!.Favorites, f => f.Unseen);
        await Until(async () => (await Graph.Api.GetLibrary()).Unseen == 0);
    }

    [Fact]
    public async Task TitlePageLoadsDetailProgressSeasonAndRecommendations()
    {
        await TestUser.SignInAsync();
        var show = (await Popular(HomeFilter.Shows))[0];
        // Progress of 300 of 1500 seconds on S1 E2 makes that episode the one to resume.
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = show.Category, TmdbId = show.Id, Season = 1, Episode = 2, PositionSeconds = 300, DurationSeconds = 1500 });
        var model = new DetailModel(new TitleRef(show.Category, show.Id, show.Title), Graph.Api);

        await model.LoadAsync();

        Assert.False(model.Failed);
        Assert.False(model.Offline);
        Assert.Equal(show.Title, model.Title);
        Assert.NotEmpty(model.Seasons);
        Assert.Equal(new EpisodeRef(1, 2, 300), model.CurrentEpisode);
        // Because a position is stored, the verb reads Resume and names the season and episode.
        Assert.Equal("Resume S1 E2", model.Verb);
        Assert.Equal(1, model.SeasonData!.SeasonNumber);
        Assert.NotNull(model.EpisodeName(model.CurrentEpisode!));
        Assert.NotEmpty(model.Recommendations);
        // The title itself must not appear among its own recommendations.
        Assert.DoesNotContain(model.Recommendations, r => r.Id == show.Id && r.Category == show.Category);

        // Finishing season 1's last episode moves next-up to season 2, and its episodes come with it.
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = show.Category, TmdbId = show.Id, Season = 1, Episode = model.Seasons[0].EpisodeCount, PositionSeconds = 1500, DurationSeconds = 1500 });
        // The episode just saved is season 1's last by the model's episode count, so next-up
        // becomes S2 E1 with no position, and the season data switches to season 2.
        await model.RefreshProgressAsync();
        Assert.Equal(new EpisodeRef(2, 1, null), model.CurrentEpisode);
        Assert.Equal(2, model.SeasonData!.SeasonNumber);
    }

    [Fact]
    public async Task TitlePageFallsBackToTheDownloadedCopy()
    {
        await TestUser.SignInAsync();
        var movie = (await Popular(HomeFilter.Movies))[0];
        // A title the server does not know, kept on this PC from an earlier visit.
        var kept = (await Graph.Api.GetTitle(movie.Category, movie.Id)) with { Id = 987654321 };
        var index = Path.Combine(AppConfig.DataDirectory, "Downloads", Graph.Auth.UserId + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        // The snapshot is keyed as "wire:id", the same key form used for Continue watching, and
        // stored in this user's index file under the Downloads folder.
        File.WriteAllText(index, JsonSerializer.Serialize(new DownloadIndex(1, [],
            new() { [$"{kept.Category.Wire()}:{kept.Id}"] = new TitleSnapshot(kept, new()) }), Transport.Json));
        var unknown = new DetailModel(new TitleRef(MediaCategory.Movies, 123456789, "Nowhere"), Graph.Api);
        // "?" is passed as the title so that a matching title afterwards can only come from the
        // snapshot.
        var offline = new DetailModel(new TitleRef(kept.Category, kept.Id, "?"), Graph.Api);

        // Graph.SignedIn is swapped for a fresh User only while the two loads run. The finally
        // block resets it to null even if a load throws.
        Graph.SignedIn = new Graph.User();
        try
        {
            await unknown.LoadAsync();
            await offline.LoadAsync();
        }
        finally
        {
            Graph.SignedIn = null;
        }

        // A title with neither server data nor a kept copy fails without being offline.
        Assert.True(unknown.Failed);
        Assert.False(unknown.Offline);
        Assert.True(offline.Offline);
        Assert.False(offline.Failed);
        // The kept copy's title is the real film's title, not the "?" passed in.
        Assert.Equal(movie.Title, offline.Title);
    }
}
