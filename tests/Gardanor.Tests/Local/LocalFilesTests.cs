// Your files through LocalFiles as the pages drive it, against the stand-in and a temporary folder,
// and the title page's Other videos drawn from them.
using System.Text;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Local;
using Gardanor.Play;

namespace Gardanor.Tests.Local;

/// <summary>
/// Drives LocalFiles through folders, NAS drives and added torrents on the test server, with real
/// files in temporary folders.
/// </summary>
public class LocalFilesTests
{
    /// <summary>
    /// The account and LocalFiles share the signed-in Graph.Api. The first refresh loads whatever
    /// folders and drives the server already holds for the user.
    /// </summary>
    static async Task<(LocalFiles Files, AccountModel Account)> SignedInAsync()
    {
        await TestUser.SignInAsync();
        var account = new AccountModel(Graph.Api);
        var files = new LocalFiles(Graph.Api, account, Graph.Toasts);
        await files.RefreshAsync();
        return (files, account);
    }

    /// <summary>A temporary folder holding these files, each a few bytes.</summary>
    static string FolderWith(params string[] paths)
    {
        // Each call gets a new uniquely named directory, so tests do not see each other's files.
        var root = Directory.CreateTempSubdirectory("gardanor-files-").FullName;
        foreach (var path in paths) Write(root, path);
        return root;
    }

    static void Write(string root, string path)
    {
        var full = Path.Combine(root, path);
        // Creating the parent directory first lets paths such as "Harbor Street/…" be written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, "video");
    }

    /// <summary>
    /// Matches are cast to nullable to fit the tuple shape that Summarize takes.
    /// </summary>
    static (List<LocalFiles.TitleGroup> Titles, List<string> Unrecognized) Summary(LocalFolder folder) =>
        LocalFiles.Summarize(folder.Files!.Select(f => (f.Path, (LocalMatch?)f.Match)));

    [Fact]
    public async Task AFolderScansIntoTitlesRescansAndGoes()
    {
        var (files, _) = await SignedInAsync();
        var root = FolderWith("The Lantern Keeper (2024).mkv", "Harbor Street/Harbor.Street.S01E01.mkv", "Harbor Street/Harbor.Street.S01E02.mkv",
            "holiday.mp4", "notes.txt");

        await files.AddFolderAsync(root);

        var folder = Assert.Single(files.Folders);
        Assert.Null(files.Matching);
        var (titles, unrecognized) = Summary(folder);
        // Titles are sorted by name. Shows count episodes and movies count videos, in the singular
        // for one.
        Assert.Equal(["Harbor Street · 2 episodes", "The Lantern Keeper · 1 video"], titles.Select(t => $"{t.Title} · {t.CountLine}"));
        // notes.txt is in neither list, so only video files are counted.
        Assert.Equal(["holiday.mp4"], unrecognized);
        // Season 1, episode 2 finds the S01E02 file, and PathOf gives a path that exists on disk.
        var episode = files.FileFor(new PlayTarget(MediaCategory.Shows, 2001, "Harbor Street", 1, 2));
        Assert.True(File.Exists(LocalFiles.PathOf(episode!)));
        Assert.False(files.Has(new PlayTarget(MediaCategory.Shows, 2001, "Harbor Street", 1, 3)));

        // A file added after the scan shows up only once the folder is rescanned, which takes it
        // from two titles to three.
        Write(root, "Iron.Orchard.2019.mkv");
        await files.RefreshFolderAsync(folder);
        Assert.Equal(3, Summary(Assert.Single(files.Folders)).Titles.Count);

        await files.RemoveFolderAsync(files.Folders[0]);
        Assert.Empty(files.Folders);
        // Refreshing from the server confirms that the removal was saved, not only dropped from
        // the local list.
        await files.RefreshAsync();
        Assert.Empty(files.Folders);
    }

    [Fact]
    public async Task AiConsentThenRematchNamesWhatNamesDidNot()
    {
        var (files, account) = await SignedInAsync();
        // The second name is not recognised from the file name alone.
        await files.AddFolderAsync(FolderWith("The Lantern Keeper (2024).mkv", "a copy of the lantern keeper.mkv"));
        Assert.True(LocalFiles.HasUnrecognized(files.Folders[0]));

        await account.SetAiMatchingAsync(true);
        await files.RematchUnrecognizedAsync();

        Assert.False(LocalFiles.HasUnrecognized(files.Folders[0]));
        // The AI match gives the copy the same title, 1001, that the named file has.
        Assert.Contains(files.Folders[0].Files!, f => f.Match is { By: LocalMatchBy.Ai, TmdbId: 1001 });
    }

    [Fact]
    public async Task ADriveConnectsThroughItsCodeGivesAFolderAndSaveFoldersAndGoes()
    {
        var (files, _) = await SignedInAsync();
        // Without its code the drive asks for one, which the sheet then shows a box for.
        var asked = await Assert.ThrowsAsync<ApiException>(() => files.ConnectDriveAsync(NasBrand.Synology, "mynas", "ana", "secret-pass", null));
        Assert.Equal("code_required", asked.Reason);
        Assert.Empty(files.Drives);
        // The code comes from the server side for this host and user; with it, the drive is kept.
        var drive = await files.ConnectDriveAsync(NasBrand.Synology, "mynas", "ana", "secret-pass", GardanorStandIn.Local.CodeFor("mynas", "ana"));
        Assert.Equal([drive.Id], files.Drives.Select(d => d.Id));

        await files.AddDriveFolderAsync(drive, "/Media/Movies");
        var folder = Assert.Single(files.Folders);
        Assert.Equal(drive.Id, folder.Nas!.Id);
        Assert.Equal(["Iron Orchard", "The Lantern Keeper"], Summary(folder).Titles.Select(t => t.Title));
        // The drive's file is streamed through a URL on the test server.
        var (url, _) = await files.DriveStreamUrlAsync(files.FileFor(new PlayTarget(MediaCategory.Movies, 1002, "Iron Orchard"))!.File);
        Assert.StartsWith(StandInServer.Url.ToString(), url);

        // Only the movies folder changes; passing the current ShowsFolder leaves it as it was.
        await files.UpdateDriveAsync(drive, "/Downloads/Movies", drive.ShowsFolder);
        // FolderName gives the last path segment, so "/Downloads/Movies" becomes "Movies".
        Assert.Equal("Movies", LocalFiles.FolderName(LocalFiles.SavedFolder(files.Drives[0], MediaCategory.Movies)!));
        Assert.Null(LocalFiles.SavedFolder(files.Drives[0], MediaCategory.Shows));

        // Removing the drive also takes away the folder read from it, as the refresh shows.
        await files.RemoveDriveAsync(files.Drives[0]);
        await files.RefreshAsync();
        Assert.Empty(files.Drives);
        Assert.Empty(files.Folders);
    }

    [Fact]
    public async Task AMagnetAndATorrentAreAddedMatchedStreamedAndRemoved()
    {
        var (files, _) = await SignedInAsync();
        // MagnetIn pulls the magnet link out of the surrounding pasted text. The 40-character btih
        // value is a hex info hash, and the dn name is matched to title 1001.
        await files.AddMagnetAsync(LocalFiles.MagnetIn($"paste: magnet:?xt=urn:btih:{new string('a', 40)}&dn=The.Lantern.Keeper.2024.1080p end")!);
        Assert.NotNull(files.AddedFor(new PlayTarget(MediaCategory.Movies, 1001, "The Lantern Keeper")));

        // A bencoded info dictionary, wrapped below in an outer dictionary to make the bytes of a
        // torrent file.
        var info = "d6:lengthi42e4:name10:Home Movie12:piece lengthi16384ee";
        await files.AddMagnetAsync(TorrentMagnet.From(Encoding.UTF8.GetBytes($"d4:info{info}e"))!);
        Assert.Equal(2, files.Added.Count);
        // The torrent, added second, is first in the list, as the removal below also shows.
        var item = files.Added[0];
        var file = item.Files.First(f => f.Path == "Home Movie/Home Movie.mkv");
        Assert.Null(file.Match);

        // A manual match returns true and makes the file findable under title 1002.
        Assert.True(await files.MatchAddedAsync(item, file, new LocalMatchTarget { Category = MediaCategory.Movies, TmdbId = 1002 }));
        var found = files.AddedFor(new PlayTarget(MediaCategory.Movies, 1002, "Iron Orchard"));
        Assert.Equal(file.Path, found!.File.Path);
        var state = await files.StreamAddedAsync(found);
        using var http = new HttpClient();
        // A request for bytes 0–99 is answered with 206 Partial Content, so the stream serves byte
        // ranges.
        using var ask = new HttpRequestMessage(HttpMethod.Get, state.StreamUrl) { Headers = { Range = new(0, 99) } };
        Assert.Equal(System.Net.HttpStatusCode.PartialContent, (await http.SendAsync(ask)).StatusCode);

        await files.RemoveAddedAsync(files.Added[0]);
        await files.RefreshAddedAsync();
        Assert.Equal(["The.Lantern.Keeper.2024.1080p"], files.Added.Select(i => i.Title));
    }

    [Fact]
    public async Task OtherVideosAreTheUnmatchedFilesOfFoldersOnlyThatTitleHolds()
    {
        var (files, _) = await SignedInAsync();
        await files.AddFolderAsync(FolderWith("The Lantern Keeper/The Lantern Keeper (2024).mkv",
            "The Lantern Keeper/Extras/The.Lantern.Keeper.Behind-the-Scenes.1080p.mkv",
            "Harbor Street/Harbor.Street.S01E01.mkv", "Harbor Street/Bloopers.mkv", "holiday.mp4"));
        // Each group is shown as its label and the names of its videos, with groups joined by ";
        // ".
        string Shown(MediaCategory category, int id) => string.Join("; ", OtherVideos.For(files.Folders, files.Added, category, id)
            .Select(g => $"{g.Label}: {string.Join(", ", g.Videos.Select(v => v.Name))}"));

        // Extras holds no matched video, so it falls to the folder above; the root holds both titles.
        Assert.Equal("The Lantern Keeper / Extras: Behind the Scenes", Shown(MediaCategory.Movies, 1001));
        // Bloopers is unmatched and sits in the folder that holds the matched episode of show
        // 2001.
        Assert.Equal("Harbor Street: Bloopers", Shown(MediaCategory.Shows, 2001));
        // Title 1002 is in no folder, so nothing is shown for it.
        Assert.Equal("", Shown(MediaCategory.Movies, 1002));
    }

    [Fact]
    public void SummarizeAndTotalsCountMatchedAndUnrecognizedFiles()
    {
        static LocalMatch Match(MediaCategory category, int id, string title, int? season = null, int? episode = null) =>
            new() { Category = category, TmdbId = id, Season = season, Episode = episode, Title = title, PosterUrl = "", By = LocalMatchBy.Name };
        // The null-forgiving Match! lets the helper build files that have no match.
        static CollectionFile File(string path, LocalMatch? match) => new() { Id = path, FileId = 0, Path = path, Size = 1, Match = match! };
        // The same episode appears twice in folder A, as e1 and e1.proper.
        var show = Match(MediaCategory.Shows, 1, "Show", 1, 1);
        LocalFolder[] folders =
        [
            new() { Id = "a", Name = "A", Path = "A", Files = [File("Show/e1.mkv", show), File("Show/e1.proper.mkv", show), File("Film.mkv", Match(MediaCategory.Movies, 2, "Film")), File("x.mkv", null)] },
            new() { Id = "b", Name = "B", Path = "B", Files = [File("Show/e2.mkv", Match(MediaCategory.Shows, 1, "Show", 1, 2)), File("y.mkv", null)] },
        ];

        var (titles, unrecognized) = LocalFiles.Summarize(folders[0].Files!.Select(f => (f.Path, (LocalMatch?)f.Match)));
        // The two copies of episode 1 count as one episode.
        Assert.Equal(["Film · 1 video", "Show · 1 episode"], titles.Select(t => $"{t.Title} · {t.CountLine}"));
        Assert.Equal(["x.mkv"], unrecognized);
        // Across both folders there are six files, two of them unrecognised. Show 1 appears in A
        // and B but counts as one show beside the one movie.
        Assert.Equal(new LocalFiles.FolderTotals(2, 2, 1, 1, 6, 2), LocalFiles.Totals(folders));
        // With one of each, both kinds are written in the singular.
        Assert.Equal("1 movie · 1 show", LocalFiles.KindsLine(1, 1));
    }
}
