// Downloads to this computer and saves to a drive, through Downloads and DownloadChoice as the title
// page drives them, against the stand-in and a temporary download folder: a film that completes and
// one resumed from its partial file, one whose connection drops mid-body, a season's aired episodes,
// a pause kept across a restart with the index read back for offline use, a pause and resume during
// the version lookup, a drive save through folder_needed, positions synced in order, and the chosen
// folder as the account menu names it, kept for the session where it can't be saved.
using System.Collections.Concurrent;
using System.Reflection;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Downloads;
using Gardanor.Play;
using Store = Gardanor.Downloads.Downloads;

namespace Gardanor.Tests.Downloads;

public class DownloadsTests
{
    /// <summary>
    /// Runs a test's body the way the app runs Downloads: on one thread whose SynchronizationContext
    /// every await and the queue's continuation come back to, as on the UI thread. Work posted after
    /// the body has finished (the user's leftover transfers, toast timers) is dropped.
    /// </summary>
    static Task OnUiThread(Func<Task> body)
    {
        var finished = new TaskCompletionSource();
        new Thread(() =>
        {
            var ui = new OneThread();
            SynchronizationContext.SetSynchronizationContext(ui);
            var test = body();
            test.ContinueWith(_ => ui.Queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (work, state) in ui.Queue.GetConsumingEnumerable()) work(state);
            if (test.Exception is { } failure) finished.SetException(failure.InnerExceptions);
            else finished.SetResult();
        }) { IsBackground = true }.Start();
        return finished.Task;
    }

    sealed class OneThread : SynchronizationContext
    {
        public readonly BlockingCollection<(SendOrPostCallback, object?)> Queue = [];

        public override void Post(SendOrPostCallback work, object? state)
        {
            try { Queue.Add((work, state)); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>A fresh user signed in as the window does it, with TorBox linked and a source add-on,
    /// downloading into a temporary folder.</summary>
    static async Task<Graph.User> SignedInAsync()
    {
        await TestUser.SignInAsync();
        LocalSettings.DownloadFolder = Directory.CreateTempSubdirectory("gardanor-downloads-").FullName;
        var user = Graph.SignedIn = new Graph.User();
        await user.Account.LinkAsync(DebridService.Torbox, "a-working-key-of-thirty-characters");
        await user.Account.SetSourceAsync((await Graph.Api.GetRecommendedSource()).Url);
        await user.Files.RefreshAsync();
        return user;
    }

    static async Task<(PlayTarget Target, MediaDetail Detail)> FilmAsync(int tmdbId)
    {
        var detail = await Graph.Api.GetTitle(MediaCategory.Movies, tmdbId);
        return (new PlayTarget(MediaCategory.Movies, tmdbId, detail.Title), detail);
    }

    [Fact]
    public Task AFilmDownloadsIntoItsLibraryFolderAndAPartialFileIsResumedFromItsLength() => OnUiThread(async () =>
    {
        var downloads = (await SignedInAsync()).Downloads;
        var (film, detail) = await FilmAsync(1001);

        // The title page's Download button: no version chosen, so the best one is looked up.
        downloads.Download(film, null, detail);

        await Waiting.Until(() => downloads.Item(film)?.State == DownloadItem.States.Done, 30);
        var done = downloads.Playable(film)!;
        Assert.StartsWith(Path.Combine(Store.Folder, "Movies", detail.Title + " ("), done.Path);
        var whole = await File.ReadAllBytesAsync(done.Path!);
        Assert.Equal(whole.Length, done.TotalBytes);

        downloads.Delete(done.Id);
        Assert.Null(downloads.Item(film));
        Assert.False(File.Exists(done.Path));

        // Half of the file already on disk, as zeros: only the rest is asked for and appended.
        Directory.CreateDirectory(Path.GetDirectoryName(done.Path)!);
        var half = new byte[whole.Length / 2];
        await File.WriteAllBytesAsync(done.Path + ".part", half);
        downloads.Download(film, null, detail);

        await Waiting.Until(() => downloads.Item(film)?.State == DownloadItem.States.Done, 30);
        Assert.Equal(half.Concat(whole[half.Length..]).ToArray(), await File.ReadAllBytesAsync(done.Path!));
        Assert.False(File.Exists(done.Path + ".part"));
    });

    [Fact]
    public Task AConnectionDroppedMidBodyWaitsForTheNetworkAndTheRestIsResumed() => OnUiThread(async () =>
    {
        var downloads = (await SignedInAsync()).Downloads;
        var (film, detail) = await FilmAsync(1003);
        GardanorStandIn.Playback.DropAfter = 16 * 1024;
        downloads.Download(film, null, detail);

        await Waiting.Until(() => downloads.Item(film)?.State is DownloadItem.States.Paused or DownloadItem.States.Failed, 30);
        Assert.Equal("Waiting for network", downloads.Item(film)!.Message);
        // Pausing and resuming tries again at once, from the part already on disk.
        downloads.Pause(downloads.Item(film)!.Id);
        downloads.Resume(downloads.Item(film)!.Id);
        await Waiting.Until(() => downloads.Item(film)?.State == DownloadItem.States.Done, 30);
        Assert.Equal(64 * 1024, new FileInfo(downloads.Item(film)!.Path!).Length);
    });

    [Fact]
    public void TheChosenFolderDropsOnlyAWholeProfilePrefix()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            LocalSettings.DownloadFolder = Path.Combine(home, "Videos", "Gardanor");
            Assert.Equal(Path.Combine("Videos", "Gardanor"), Store.FolderLabel);
            LocalSettings.DownloadFolder = home;
            Assert.Equal(home, Store.FolderLabel);
            LocalSettings.DownloadFolder = Path.Combine(home + "2", "Videos");
            Assert.Equal(Path.Combine(home + "2", "Videos"), Store.FolderLabel);
        }
        finally { LocalSettings.DownloadFolder = null; }
    }

    [Fact]
    public void AFolderChosenWhileThePreferencesCannotBeWrittenHoldsForTheSession()
    {
        // A folder where preferences.json goes: writing it is refused as for a read-only file.
        var file = Path.Combine(AppConfig.DataDirectory, "preferences.json");
        File.Delete(file);
        Directory.CreateDirectory(file);
        try
        {
            var chosen = Path.Combine(Path.GetTempPath(), "Gardanor");
            LocalSettings.DownloadFolder = chosen;
            Assert.Equal(chosen, LocalSettings.DownloadFolder);
        }
        finally { Directory.Delete(file); LocalSettings.DownloadFolder = null; }
    }

    [Fact]
    public Task ASeasonQueuesOnlyItsAiredEpisodesAndEachOnce() => OnUiThread(async () =>
    {
        var downloads = (await SignedInAsync()).Downloads;
        var detail = await Graph.Api.GetTitle(MediaCategory.Shows, 2001);
        // Season 2's fourth episode airs next week.
        var season = await Graph.Api.GetSeason(MediaCategory.Shows, 2001, 2);

        downloads.DownloadSeason(season, detail);
        downloads.DownloadSeason(season, detail);

        var queued = downloads.OfTitle(MediaCategory.Shows, 2001);
        Assert.Equal([1, 2, 3], queued.Select(i => i.Episode));
        Assert.Same(season, downloads.Snapshot(MediaCategory.Shows, 2001)!.Seasons["2"]);
        await Waiting.Until(() => downloads.OfTitle(MediaCategory.Shows, 2001).All(i => i.State == DownloadItem.States.Done), 30);
        Assert.All(downloads.Items, i => Assert.Contains(Path.Combine("Shows", "Harbor Street (2021)", "Season 02", "Harbor Street - S02E0"), i.Path));
    });

    [Fact]
    public Task AfterARestartTheIndexIsReadBackAPauseIsKeptAndAFinishedFilmPlaysOffline() => OnUiThread(async () =>
    {
        var user = await SignedInAsync();
        var (finished, detail) = await FilmAsync(1002);
        var (paused, pausedDetail) = await FilmAsync(1004);
        // Paused while its version is looked up, before the link (ready at once) is resolved; the
        // run carries on until it has named the file, then stops.
        user.Downloads.Download(paused, null, pausedDetail);
        user.Downloads.Pause(user.Downloads.Item(paused)!.Id);
        await Waiting.Until(() => user.Downloads.Item(paused)!.Path is not null, 30);
        user.Downloads.Download(finished, null, detail);
        await Waiting.Until(() => user.Downloads.Item(finished)?.State == DownloadItem.States.Done, 30);
        Assert.Equal(DownloadItem.States.Paused, user.Downloads.Item(paused)!.State);

        var restarted = new Store(Graph.Auth.UserId, user.Player, Graph.Toasts);

        Assert.Equal(user.Downloads.Playable(finished)!.Path, restarted.Playable(finished)?.Path);
        Assert.Equal(detail.Title, restarted.Snapshot(MediaCategory.Movies, 1002)?.Detail.Title);
        Assert.Equal(DownloadItem.States.Paused, restarted.Item(paused)!.State);
        restarted.Resume(restarted.Item(paused)!.Id);
        await Waiting.Until(() => restarted.Playable(paused) is not null, 30);
    });

    [Fact]
    public Task AFilmPausedAndResumedWhileItsVersionIsLookedUpStillRunsAlone() => OnUiThread(async () =>
    {
        var downloads = (await SignedInAsync()).Downloads;
        var (first, detail) = await FilmAsync(1002);
        var (next, nextDetail) = await FilmAsync(1004);
        var together = false;
        downloads.PropertyChanged += (_, _) =>
            together |= downloads.Items.Count(i => i.State is DownloadItem.States.Preparing or DownloadItem.States.Downloading) > 1;

        // The first run's lookup can't be cancelled: it ends after the second run has started.
        downloads.Download(first, null, detail);
        downloads.Pause(downloads.Item(first)!.Id);
        downloads.Resume(downloads.Item(first)!.Id);
        downloads.Download(next, null, nextDetail);

        await Waiting.Until(() => downloads.Items.All(i => i.State == DownloadItem.States.Done), 30);
        Assert.False(together);
    });

    [Fact]
    public Task SavingToADriveWithNoFolderAsksForOneAndSendsEachEpisodeOnce() => OnUiThread(async () =>
    {
        var user = await SignedInAsync();
        var drive = await user.Files.ConnectDriveAsync(NasBrand.Synology, "shelf.local", "ana", "a-password",
            GardanorStandIn.Local.CodeFor("shelf.local", "ana"));
        var picks = 0;
        Graph.PickDriveFolder = (_, _, picked) => { picks++; picked("/Shows"); };
        var season = await Graph.Api.GetSeason(MediaCategory.Shows, 2002, 1);
        IReadOnlyList<(PlayTarget, StreamSource)> episodes = [.. season.Episodes.Select(e =>
            (new PlayTarget(MediaCategory.Shows, 2002, "Cold Ledger", 1, e.EpisodeNumber, e.Name), (StreamSource)null!))];

        // The menu's "Save to shelf" needs WinUI; this is what it runs. The backend answers
        // folder_needed, a folder is picked, and the episodes not yet saved are sent there.
        await (Task)typeof(DownloadChoice).GetMethod("SaveAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [drive, null, MediaCategory.Shows, episodes])!;

        // The file list is read back once every episode is sent, so a repeat would show in it.
        await Waiting.Until(() => user.Files.NasDownloads.Count >= season.Episodes.Count, 30);
        Assert.Equal(1, picks);
        Assert.Equal(season.Episodes.Count, user.Files.NasDownloads.Count);
        Assert.All(user.Files.NasDownloads, d => Assert.StartsWith("/Shows/", d.Destination));
        // The downloads panel shows them as the drive's rows.
        Assert.Equal([drive.Name, drive.Name], user.DownloadsList.Rows.Select(r => r.Place));
    });

    [Fact]
    public Task PositionsKeptWithoutAConnectionAreSyncedOldestFirst() => OnUiThread(async () =>
    {
        var downloads = (await SignedInAsync()).Downloads;
        downloads.DownloadSeason(await Graph.Api.GetSeason(MediaCategory.Shows, 2002, 1), await Graph.Api.GetTitle(MediaCategory.Shows, 2002));
        await Waiting.Until(() => downloads.Items.All(i => i.State == DownloadItem.States.Done), 30);
        var (first, second) = (downloads.Items[0].Target, downloads.Items[1].Target);

        downloads.RecordPosition(second, 300.6, 2400, synced: false);
        downloads.RecordPosition(first, 1200.2, null, synced: false);
        await downloads.SyncPositionsAsync(Graph.Api);

        Assert.Equal([(1, 1200), (2, 300)], GardanorStandIn.Library.Store[Graph.Auth.UserId].Progress.Select(p => (p.Episode, p.PositionSeconds)));
        Assert.DoesNotContain(downloads.Items, i => i.PositionUnsynced);
    });
}
