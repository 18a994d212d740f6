/*
 * The user's own videos as the backend lists them: folders on this computer, folders on connected
 * drives, the drives themselves and what they are saving, and links added to a streaming service.
 * Each list is an observable property that is replaced, never changed in place, so a page redraws
 * on the name that changed. Matching says what is being recognized: "new" while a computer folder
 * is added, "new:" and a drive id while a drive folder is added, or a folder's id while it is read
 * again. A computer folder's files are listed here from disk and sent for matching; the folder's
 * path on this device is kept in LocalSettings, since the backend knows only its name. The static
 * helpers hold the counting and wording rules the pages share.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;

namespace Gardanor.Local;

/// <summary>
/// Your files: computer folders, drives, drive downloads and added links, with the operations the
/// pages, the player and the downloads views call.
/// </summary>
public sealed partial class LocalFiles : ObservableObject
{
    private readonly GardanorApi api;
    private readonly AccountModel account;
    private readonly ToastCenter toasts;

    /// <summary>True while a watch loop is polling the drive downloads, so a second call returns.</summary>
    private bool watching;

    /// <summary>The file types a folder scan sends; everything else in a folder is left out.</summary>
    private static readonly HashSet<string> VideoTypes = new(StringComparer.OrdinalIgnoreCase)
        { ".mkv", ".mp4", ".m4v", ".avi", ".mov", ".wmv", ".webm", ".ts", ".m2ts", ".mpg", ".mpeg" };

    private static readonly Regex Magnet = new(@"magnet:\?[^\s""'<>]*xt=urn:btih:(?:[0-9a-f]{40}|[a-z2-7]{32})[^\s""'<>]*", RegexOptions.IgnoreCase);
    private static readonly Regex ResolutionTag = new(@"\b(2160p|4k|1080p|720p|576p|480p)\b", RegexOptions.IgnoreCase);

    public LocalFiles(GardanorApi api, AccountModel account, ToastCenter toasts)
    {
        this.api = api;
        this.account = account;
        this.toasts = toasts;
        Folders = [];
        Drives = [];
        Added = [];
        NasDownloads = [];
    }

    /// <summary>Computer folders of this device and every drive folder.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MenuLabel))]
    public partial IReadOnlyList<LocalFolder> Folders { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<NasDrive> Drives { get; private set; }

    /// <summary>Links added as a magnet or a .torrent, newest first once added here.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MenuLabel))]
    public partial IReadOnlyList<CollectionItem> Added { get; private set; }

    [ObservableProperty]
    public partial IReadOnlyList<NasDownload> NasDownloads { get; private set; }

    /// <summary>False until the first refresh has answered, or failed: the pages draw placeholders until then.</summary>
    [ObservableProperty]
    public partial bool Loaded { get; private set; }

    /// <summary>"new", "new:" and a drive id, or a folder id; null when nothing is being recognized.</summary>
    [ObservableProperty]
    public partial string? Matching { get; private set; }

    /// <summary>True while a link is being added.</summary>
    [ObservableProperty]
    public partial bool Adding { get; private set; }

    /// <summary>The account menu's line for Your files: how many titles they hold.</summary>
    public string MenuLabel => Plural(LibraryTitles(Folders, Added).Count, "title");

    // ========== Operations ==========

    /// <summary>Reads every list again. Loaded turns true even when the backend can't be reached.</summary>
    public async Task RefreshAsync()
    {
        try
        {
            var folders = api.ListLocalFolders(LocalSettings.DeviceId);
            var drives = api.ListNasDrives();
            var added = api.ListCollection();
            var downloads = api.ListNasDownloads();
            await Task.WhenAll(folders, drives, added, downloads);
            Drives = drives.Result;
            Folders = folders.Result;
            Added = added.Result;
            NasDownloads = downloads.Result;
        }
        finally
        {
            Loaded = true;
        }
    }

    /// <summary>
    /// Adds a folder on this computer: its video files are listed from disk and sent for matching,
    /// and its path is kept on this device.
    /// </summary>
    public async Task AddFolderAsync(string path)
    {
        Matching = "new";
        try
        {
            var files = await Task.Run(() => VideosIn(path));
            var folder = await api.AddLocalFolder(new AddLocalFolderBody { DeviceId = LocalSettings.DeviceId, Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), Files = files });
            LocalSettings.SetFolderPath(folder.Id, path);
            Folders = [.. Folders, folder];
        }
        catch (Exception failure) when (failure is ApiException or IOException or UnauthorizedAccessException)
        {
            toasts.Show($"Could not add {Path.GetFileName(Path.TrimEndingDirectorySeparator(path))}");
        }
        finally
        {
            Matching = null;
        }
    }

    /// <summary>Reads a folder again: from disk for a computer folder, on the drive for a drive folder.</summary>
    public async Task RefreshFolderAsync(LocalFolder folder)
    {
        Matching = folder.Id;
        try
        {
            await ScanAsync(folder);
        }
        catch (Exception failure) when (failure is ApiException or IOException or UnauthorizedAccessException)
        {
            toasts.Show($"Could not read {folder.Name} again");
        }
        finally
        {
            Matching = null;
        }
    }

    /// <summary>Removed from the list at once; put back if the backend refuses.</summary>
    public async Task RemoveFolderAsync(LocalFolder folder)
    {
        var before = Folders;
        Folders = [.. Folders.Where(f => f.Id != folder.Id)];
        try
        {
            await api.RemoveLocalFolder(folder.Id);
            LocalSettings.SetFolderPath(folder.Id, null);
        }
        catch (ApiException)
        {
            Folders = before;
            toasts.Show($"Could not remove {folder.Name}");
        }
    }

    /// <summary>
    /// Reads again every folder holding unrecognized files, once AI may name them. An ApiException
    /// reaches the caller, which says so.
    /// </summary>
    public async Task RematchUnrecognizedAsync()
    {
        try
        {
            foreach (var folder in Folders.Where(HasUnrecognized).ToList())
            {
                Matching = folder.Id;
                await ScanAsync(folder);
            }
        }
        finally
        {
            Matching = null;
        }
    }

    /// <summary>
    /// The scan behind adding and reading again; the answer replaces the folder in the list. A
    /// computer folder whose path this device doesn't know can't be read from here.
    /// </summary>
    private async Task<LocalFolder> ScanAsync(LocalFolder folder)
    {
        LocalFolder scanned;
        if (folder.Nas is not null) scanned = await api.RefreshNasFolder(folder.Id);
        else
        {
            var root = LocalSettings.FolderPath(folder.Id) ?? throw new IOException("Not a folder on this computer");
            var files = await Task.Run(() => VideosIn(root));
            scanned = await api.ScanLocalFolder(new ScanLocalFolderBody { Files = files }, folder.Id);
        }
        Folders = [.. Folders.Select(f => f.Id == scanned.Id ? scanned : f)];
        return scanned;
    }

    /// <summary>Every video under the folder, by its path from the folder with '/' between names.</summary>
    private static List<ScannedFile> VideosIn(string root) =>
        [.. Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(file => VideoTypes.Contains(Path.GetExtension(file)))
            .Select(file => new ScannedFile { Path = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/'), Size = new FileInfo(file).Length })];

    /// <summary>Signs in to a drive. An ApiException (a code needed, a wrong code or login) reaches the sheet.</summary>
    public async Task<NasDrive> ConnectDriveAsync(NasBrand brand, string address, string username, string password, string? code)
    {
        var drive = await api.AddNasDrive(new AddNasDriveBody { Brand = brand, Address = address, Username = username, Password = password, Code = code });
        Drives = [.. Drives.Where(d => d.Id != drive.Id), drive];
        return drive;
    }

    /// <summary>Registers a folder on the drive as a place to read videos from.</summary>
    public async Task AddDriveFolderAsync(NasDrive drive, string path)
    {
        Matching = "new:" + drive.Id;
        try
        {
            var folder = await api.AddNasFolder(new AddNasFolderBody { Path = path }, drive.Id);
            Folders = [.. Folders, folder];
        }
        catch (ApiException failure)
        {
            toasts.Show(DriveErrors.Text(failure, drive.Name));
        }
        finally
        {
            Matching = null;
        }
    }

    /// <summary>Where downloads saved to the drive land; both folders are sent.</summary>
    public async Task UpdateDriveAsync(NasDrive drive, string? moviesFolder, string? showsFolder)
    {
        try
        {
            var updated = await api.UpdateNasDrive(new UpdateNasDriveBody { MoviesFolder = moviesFolder, ShowsFolder = showsFolder }, drive.Id);
            Drives = [.. Drives.Select(d => d.Id == updated.Id ? updated : d)];
        }
        catch (ApiException failure)
        {
            toasts.Show(DriveErrors.Text(failure, drive.Name));
        }
    }

    /// <summary>The drive and its folders leave the lists at once; both come back if the backend refuses.</summary>
    public async Task RemoveDriveAsync(NasDrive drive)
    {
        var (drives, folders) = (Drives, Folders);
        Drives = [.. Drives.Where(d => d.Id != drive.Id)];
        Folders = [.. Folders.Where(f => f.Nas?.Id != drive.Id)];
        try
        {
            await api.RemoveNasDrive(drive.Id);
            NasDownloads = [.. NasDownloads.Where(d => d.DriveId != drive.Id)];
        }
        catch (ApiException)
        {
            (Drives, Folders) = (drives, folders);
            toasts.Show($"Could not remove {drive.Name}");
        }
    }

    /// <summary>
    /// Polls the drive downloads every two seconds while any is still saving. One loop at a time;
    /// a failed poll ends it, and the next call starts it again.
    /// </summary>
    public async Task WatchNasDownloadsAsync()
    {
        if (watching) return;
        watching = true;
        try
        {
            while (true)
            {
                NasDownloads = await api.ListNasDownloads();
                if (!NasDownloads.Any(d => d.Status == NasDownloadStatus.Pending)) return;
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }
        catch (ApiException) { }
        finally
        {
            watching = false;
        }
    }

    /// <summary>Null once cancelled, or the line that says why not.</summary>
    public async Task<string?> CancelNasDownloadAsync(NasDownload job)
    {
        try
        {
            await api.CancelNasDownload(job.Id);
            NasDownloads = [.. NasDownloads.Where(d => d.Id != job.Id)];
            return null;
        }
        catch (ApiException failure)
        {
            return DriveErrors.Text(failure, job.DriveName);
        }
    }

    /// <summary>Adds a magnet to the account's active service, answering the service's device requests on the way.</summary>
    public async Task AddMagnetAsync(string magnet)
    {
        Adding = true;
        try
        {
            var item = await Relay.Run(relayed => api.AddCollectionMagnet(new AddCollectionMagnetBody
            {
                Magnet = magnet, Service = account.ActiveService, Relayed = relayed.Count > 0 ? relayed : null,
            }), added => added.DeviceRequests);
            Added = [item, .. Added.Where(i => i.Id != item.Id)];
        }
        catch (Exception failure) when (failure is ApiException or HttpRequestException)
        {
            toasts.Show(failure.Message);
        }
        finally
        {
            Adding = false;
        }
    }

    /// <summary>Removed from the list at once; put back if the backend refuses.</summary>
    public async Task RemoveAddedAsync(CollectionItem item)
    {
        var before = Added;
        Added = [.. Added.Where(i => i.Id != item.Id)];
        try
        {
            await api.DeleteCollectionItem(item.Id);
        }
        catch (ApiException)
        {
            Added = before;
            toasts.Show($"Could not remove {item.Title}");
        }
    }

    /// <summary>
    /// Lists the links again and asks the service about those still being readied. A failure keeps
    /// what is shown: the next refresh tries again.
    /// </summary>
    public async Task RefreshAddedAsync()
    {
        try
        {
            var items = await api.ListCollection();
            for (var i = 0; i < items.Count; i++)
                if (IsPending(items[i]))
                {
                    var id = items[i].Id;
                    items[i] = await Relay.Run(relayed => api.RefreshCollectionItem(new RefreshCollectionItemBody { Relayed = relayed.Count > 0 ? relayed : null }, id),
                        item => item.DeviceRequests);
                }
            Added = items;
        }
        catch (Exception failure) when (failure is ApiException or HttpRequestException) { }
    }

    /// <summary>Names the title one added file is; false when the backend refused, which is said in a toast.</summary>
    public async Task<bool> MatchAddedAsync(CollectionItem item, CollectionFile file, LocalMatchTarget target)
    {
        try
        {
            var updated = await api.SetCollectionFileMatch(target, item.Id, file.FileId.ToString(CultureInfo.InvariantCulture));
            Added = [.. Added.Select(i => i.Id == updated.Id ? updated : i)];
            return true;
        }
        catch (ApiException)
        {
            toasts.Show("Could not save that. Try again.");
            return false;
        }
    }

    /// <summary>A stream link for one added file, from the service that holds it.</summary>
    public Task<PlaybackState> StreamAddedAsync(FoundAdded found) =>
        Relay.Run(relayed => api.PlayCollectionItem(new PlayCollectionItemBody
        {
            FileId = found.File.FileId, Relayed = relayed.Count > 0 ? relayed : null,
        }, found.Item.Id), state => state.DeviceRequests);

    /// <summary>A drive file's stream link and the headers the player sends with it.</summary>
    public async Task<(string Url, IReadOnlyDictionary<string, string>? Headers)> DriveStreamUrlAsync(CollectionFile file)
    {
        // The link carries what the drive needs, so no headers go with it.
        var stream = await api.StreamLocalFile(file.Id);
        return (stream.Url, null);
    }

    // ========== Look-ups ==========

    /// <summary>Whether the title or episode plays from your own files.</summary>
    public bool Has(PlayTarget target) => Has(target.Category, target.TmdbId, target.Season, target.Episode);

    public bool Has(MediaCategory category, int tmdbId, int? season, int? episode) =>
        FileFor(category, tmdbId, season, episode) is not null || AddedFor(category, tmdbId, season, episode) is not null;

    /// <summary>The file in a computer or drive folder that is this title or episode.</summary>
    public FoundFile? FileFor(PlayTarget target) => FileFor(target.Category, target.TmdbId, target.Season, target.Episode);

    /// <summary>The added file that is this title or episode, in a link that is ready.</summary>
    public FoundAdded? AddedFor(PlayTarget target) => AddedFor(target.Category, target.TmdbId, target.Season, target.Episode);

    /// <summary>What the versions panel shows of your own copy: where it is, its name, size and resolution.</summary>
    public YourFile? YourFileFor(PlayTarget target)
    {
        if (FileFor(target) is { } found)
        {
            var where = found.Folder.Nas is { } nas ? Drives.FirstOrDefault(d => d.Id == nas.Id)?.Name ?? found.Folder.Name : found.Folder.Name;
            return new(where, FileName(found.File.Path), found.File.Size, ResolutionOf(found.File.Path));
        }
        if (AddedFor(target) is { } added)
            return new(Versions.ServiceName(added.Item.Service), FileName(added.File.Path), added.File.Size, ResolutionOf(added.File.Path));
        return null;
    }

    private FoundFile? FileFor(MediaCategory category, int tmdbId, int? season, int? episode) =>
        Folders.SelectMany(folder => (folder.Files ?? []).Select(file => new FoundFile(folder, file)))
            .FirstOrDefault(found => Is(found.File.Match, category, tmdbId, season, episode));

    private FoundAdded? AddedFor(MediaCategory category, int tmdbId, int? season, int? episode) =>
        Added.Where(item => item.Status == PlaybackStatus.Ready)
            .SelectMany(item => (item.Files ?? []).Select(file => new FoundAdded(item, file)))
            .FirstOrDefault(found => Is(found.File.Match, category, tmdbId, season, episode));

    /// <summary>A movie matches with no season or episode; an episode by both numbers.</summary>
    private static bool Is(LocalMatch? match, MediaCategory category, int tmdbId, int? season, int? episode) =>
        match is not null && match.Category == category && match.TmdbId == tmdbId && match.Season == season && match.Episode == episode;

    /// <summary>The resolution a file name states, or "" when it states none.</summary>
    private static string ResolutionOf(string path) =>
        ResolutionTag.Match(FileName(path)) is { Success: true } tag ? tag.Value.ToLowerInvariant() : "";

    // ========== Shared rules ==========

    /// <summary>One title in a list of files: how many of its videos there are, and of its episodes.</summary>
    public sealed record TitleGroup(MediaCategory Category, int TmdbId, string Title, string PosterUrl, int Videos, int Episodes)
    {
        /// <summary>A movie counts videos; a show counts episodes when its files name any.</summary>
        public string CountLine => Category != MediaCategory.Movies && Episodes > 0 ? Plural(Episodes, "episode") : Plural(Videos, "video");
    }

    /// <summary>The four figures a place shows, and its titles split into movies and shows.</summary>
    public sealed record FolderTotals(int Folders, int Titles, int Movies, int Shows, int Videos, int Unrecognized);

    /// <summary>
    /// Matched files grouped into titles, ordered by name, and the paths of the files no title was
    /// matched to, in the order given.
    /// </summary>
    public static (List<TitleGroup> Titles, List<string> Unrecognized) Summarize(IEnumerable<(string Path, LocalMatch? Match)> files)
    {
        var list = files.ToList();
        var titles = list.Where(f => f.Match is not null).GroupBy(f => (f.Match!.Category, f.Match.TmdbId))
            .Select(g => new TitleGroup(g.Key.Category, g.Key.TmdbId, g.First().Match!.Title, g.First().Match!.PosterUrl, g.Count(),
                g.Where(f => f.Match!.Episode is not null).Select(f => (f.Match!.Season, f.Match.Episode)).Distinct().Count()))
            .OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        return (titles, [.. list.Where(f => f.Match is null).Select(f => f.Path)]);
    }

    /// <summary>A folder's or an added link's files, as Summarize reads them.</summary>
    private static IEnumerable<(string Path, LocalMatch? Match)> Pairs(List<CollectionFile>? files) =>
        (files ?? []).Select(f => (f.Path, f.Match));

    /// <summary>Every title across the folders and the added links.</summary>
    public static List<TitleGroup> LibraryTitles(IReadOnlyList<LocalFolder> folders, IReadOnlyList<CollectionItem> added) =>
        Summarize(folders.SelectMany(f => Pairs(f.Files)).Concat(added.SelectMany(item => Pairs(item.Files)))).Titles;

    public static FolderTotals Totals(IReadOnlyList<LocalFolder> folders)
    {
        var (titles, unrecognized) = Summarize(folders.SelectMany(f => Pairs(f.Files)));
        var movies = titles.Count(t => t.Category == MediaCategory.Movies);
        return new(folders.Count, titles.Count, movies, titles.Count - movies, folders.Sum(f => f.Files?.Count ?? 0), unrecognized.Count);
    }

    public static bool HasUnrecognized(LocalFolder folder) => Summarize(Pairs(folder.Files)).Unrecognized.Count > 0;

    /// <summary>The folders whose name, or the name of a title in them, holds the search text, past accents and case.</summary>
    public static List<LocalFolder> FilterFolders(IReadOnlyList<LocalFolder> folders, string filter)
    {
        var q = Fold(filter.Trim());
        return [.. folders.Where(folder => q.Length == 0 || Fold(folder.Name).Contains(q, StringComparison.Ordinal)
            || Summarize(Pairs(folder.Files)).Titles.Any(t => Fold(t.Title).Contains(q, StringComparison.Ordinal)))];
    }

    public static string Fold(string text) => OtherVideos.Fold(text);

    /// <summary>"1 title", "2 titles".</summary>
    public static string Plural(int count, string word) =>
        count.ToString("N0", CultureInfo.CurrentCulture) + " " + (count == 1 ? word : word + "s");

    /// <summary>"2 movies · 1 show", either part left out at zero; "Titles" when both are.</summary>
    public static string KindsLine(int movies, int shows)
    {
        var parts = new List<string>();
        if (movies > 0) parts.Add(Plural(movies, "movie"));
        if (shows > 0) parts.Add(Plural(shows, "show"));
        return parts.Count == 0 ? "Titles" : string.Join(" · ", parts);
    }

    /// <summary>"/Media/Movies" reads "Media › Movies"; the root reads "".</summary>
    public static string DrivePathLabel(string path) => path.Trim('/').Replace("/", " › ");

    public static (string Name, string Initial) BrandOf(NasDrive drive) => drive.Brand switch
    {
        NasBrand.Synology => ("Synology", "S"),
        NasBrand.Qnap => ("QNAP", "Q"),
        _ => ("WebDAV", "W"),
    };

    /// <summary>The drive folder downloads of this kind are saved into, if one is chosen.</summary>
    public static string? SavedFolder(NasDrive drive, MediaCategory category) =>
        category == MediaCategory.Movies ? drive.MoviesFolder : drive.ShowsFolder;

    /// <summary>The last name in a drive path: "/Media/Movies" gives "Movies".</summary>
    public static string FolderName(string path) => path.TrimEnd('/').Split('/')[^1];

    /// <summary>The file's own name, without the folders it sits in.</summary>
    public static string FileName(string path) => path.Split('/')[^1];

    /// <summary>Where a computer folder's file is on this device; null when this device doesn't know the folder.</summary>
    public static string? PathOf(FoundFile found) =>
        LocalSettings.FolderPath(found.Folder.Id) is { } root
            ? Path.Combine(root, found.File.Path.Replace('/', Path.DirectorySeparatorChar))
            : null;

    /// <summary>The magnet link in pasted text, or null when there is none.</summary>
    public static string? MagnetIn(string text) => Magnet.Match(text) is { Success: true } found ? found.Value : null;

    /// <summary>Queued or still being readied by the service.</summary>
    public static bool IsPending(CollectionItem item) => item.Status is PlaybackStatus.Queued or PlaybackStatus.Processing;

    /// <summary>The line under an added link: its state, or what it holds once ready.</summary>
    public static string AddedLine(CollectionItem item)
    {
        if (item.Status == PlaybackStatus.Failed) return item.RemoteStatus is { Length: > 0 } status ? $"Could not get this one ({status})" : "Could not get this one";
        if (IsPending(item)) return item.RemoteProgress is { } progress ? $"Getting it ready · {Math.Round(progress * 100)}%" : "Getting it ready…";
        var (titles, unrecognized) = Summarize(Pairs(item.Files));
        var line = Plural(item.Files?.Count ?? 0, "video");
        if (titles.Count > 0) line += " · " + Plural(titles.Count, "title");
        if (unrecognized.Count > 0) line += $" · {unrecognized.Count} not matched";
        return line;
    }
}
