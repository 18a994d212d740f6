/*
 * Keeps a per-user index of downloads in memory and on disk, and works through it one transfer at
 * a time. Download and DownloadSeason append Queued items. Pump starts RunAsync on the first
 * queued item, and the task's continuation calls Pump again on the UI context, so the queue drains
 * in list order. RunAsync has the player resolve an address, picks a library-style path, and lets
 * TransferAsync fill a ".part" file with HTTP range requests before renaming it. Every state
 * change goes through Update, which reassigns Items on the UI thread, and Save writes the items
 * plus their title snapshots as JSON.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;

namespace Gardanor.Downloads
{
    /// <summary>
    /// Downloaded films and episodes: the index plus the worker that fills it. One file at a time,
    /// and every title keeps the info it needs to be shown on its own, titles and posters included.
    /// </summary>
    public sealed partial class Downloads : ObservableObject
    {
        /// <summary>
        /// Shared by every transfer and given no timeout, because one file can take hours; the
        /// cancellation token is what stops it. Decompression is off so the bytes written match
        /// Content-Length and the Range offsets.
        /// </summary>
        private static readonly HttpClient Http = new(new SocketsHttpHandler { UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None }) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// RunAsync waits 15 seconds per network retry, so 60 retries allow roughly fifteen minutes
        /// without a connection before the item fails.
        /// </summary>
        private const int NetworkRetries = 60;

        private readonly PlayController player;
        private readonly ToastCenter toasts;
        private readonly string indexFile;
        /// <summary>
        /// The single transfer in flight, as its item id and the source that cancels it. It is null
        /// when idle, and Pump starts work only then.
        /// </summary>
        private (string Id, CancellationTokenSource Source)? running;
        /// <summary>
        /// Stamped by Save. TransferAsync checks it so progress reaches disk at most about every
        /// ten seconds.
        /// </summary>
        private DateTime lastSave;
        /// <summary>
        /// Snapshots keyed "wire category:tmdbId". Save writes only the ones that still have at
        /// least one item.
        /// </summary>
        private readonly Dictionary<string, TitleSnapshot> titles = [];

        public static bool IsAvailable => true;

        [ObservableProperty]
        private IReadOnlyList<DownloadItem> items = [];

        public Downloads(string userId, PlayController player, ToastCenter toasts)
        {
            this.player = player;
            this.toasts = toasts;
            // One index file per user, named after the user id.
            indexFile = Path.Combine(AppConfig.DataDirectory, "Downloads", userId + ".json");
            // A failed or unreadable index leaves Items empty. If anything is queued, Load posts
            // Pump to the UI dispatcher.
            Load();
        }

        public static string DefaultFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Gardanor");

        /// <summary>
        /// A folder chosen in settings wins over the Videos default.
        /// </summary>
        public static string Folder => LocalSettings.DownloadFolder ?? DefaultFolder;

        public static string FolderLabel
        {
            get
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + Path.DirectorySeparatorChar;
                // Under the profile, the profile prefix and its separator are dropped, so
                // "C:\Users\name\Videos\Gardanor" shows as "Videos\Gardanor". Any other folder is
                // shown whole.
                return Folder.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? Folder[home.Length..] : Folder;
            }
        }

        public DownloadItem? Item(PlayTarget target) => Item(target.Category, target.TmdbId, target.Season, target.Episode);

        public DownloadItem? Item(MediaCategory category, int tmdbId, int? season = null, int? episode = null)
        {
            // The key combines category, id, season and episode, and Items holds at most one item
            // per key.
            var id = DownloadItem.Key(category, tmdbId, season, episode);
            return Items.FirstOrDefault(i => i.Id == id);
        }

        /// <summary>Finished and still on disk: watchable with no connection at all.</summary>
        public DownloadItem? Playable(PlayTarget target)
        {
            var item = Item(target);
            // The item has to be Done, have a path, and its file has to exist at this moment. A
            // file deleted outside the app makes this null while the item stays listed.
            return item is { State: DownloadItem.States.Done, Path: { } path } && File.Exists(path) ? item : null;
        }

        public IReadOnlyList<DownloadItem> OfTitle(MediaCategory category, int tmdbId) =>
            Items.Where(i => i.Category == category && i.TmdbId == tmdbId).ToList();

        /// <summary>Every title with downloads, newest added first, one list per title.</summary>
        public IReadOnlyList<IReadOnlyList<DownloadItem>> ByTitle =>
            [.. Items.OrderByDescending(i => i.AddedAt).GroupBy(i => i.TitleKey).Select(g => g.ToList())];

        public void Download(PlayTarget target, StreamSource? source, MediaDetail? detail)
        {
            var id = DownloadItem.Key(target.Category, target.TmdbId, target.Season, target.Episode);
            // An existing item is kept when no particular version is asked for, or the same
            // InfoHash is asked for, unless it has failed. Otherwise the old item and its files
            // are removed and it is queued afresh. A failed item re-requested with a null source
            // is therefore retried from scratch.
            if (Items.FirstOrDefault(i => i.Id == id) is { } existing)
            {
                if ((source is null || existing.Source?.InfoHash == source.InfoHash) && existing.State != DownloadItem.States.Failed) return;
                Remove(id, deleteFile: true);
            }

            // Stored before the item is added, so the Save below already writes the snapshot for
            // this title.
            Remember(detail);

            var item = new DownloadItem
            {
                Id = id,
                Category = target.Category,
                TmdbId = target.TmdbId,
                Title = detail?.Title ?? target.Title,
                Year = Format.Year(detail?.ReleaseDate),
                PosterUrl = detail?.PosterUrl,
                BackdropUrl = detail?.BackdropUrl ?? target.BackdropUrl,
                Season = target.Season,
                Episode = target.Episode,
                EpisodeName = target.EpisodeName,
                Source = source,
                State = DownloadItem.States.Queued,
                AddedAt = DateTime.UtcNow,
            };
            // Assigning a new list raises the change notification. Appending puts the item behind
            // everything already queued.
            Items = [.. Items, item];
            Save();
            Pump();
        }

        /// <summary>Queues every episode of the season that has already aired. Episodes that air
        /// later get added when this is run again.</summary>
        public void DownloadSeason(SeasonDetail season, MediaDetail detail)
        {
            Remember(detail, season);
            // Today's local date in a fixed yyyy-MM-dd form, so an ordinal string comparison
            // orders dates correctly. An episode airing today counts as aired.
            var aired = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            foreach (var episode in season.Episodes.OrderBy(e => e.EpisodeNumber))
            {
                // Episodes with no air date are skipped, as are future ones.
                if (episode.AirDate is not { } air || string.CompareOrdinal(air, aired) > 0) continue;
                var target = new PlayTarget(detail.Category, detail.Id, detail.Title, season.SeasonNumber, episode.EpisodeNumber, episode.Name, null, detail.BackdropUrl, false);
                // Queues an episode only when it has no item or its item failed. Items that are
                // queued, running, paused or done are left alone, so running this again adds only
                // new episodes.
                if (Item(target) is not { State: not DownloadItem.States.Failed }) Download(target, null, detail);
            }
        }

        /// <summary>What is kept about a title so that it can be shown and played with no
        /// connection at all. Null if it never was.</summary>
        public TitleSnapshot? Snapshot(MediaCategory category, int tmdbId) => titles.GetValueOrDefault($"{WireValues.Wire(category)}:{tmdbId}");

        /// <summary>Keeps the title, and the season if one is given, so that it can be shown with
        /// the network off, and keeps its images for offline use.</summary>
        private void Remember(MediaDetail? detail, SeasonDetail? season = null)
        {
            if (detail is null) return;
            var key = $"{WireValues.Wire(detail.Category)}:{detail.Id}";
            // Reuses the seasons already stored, so keeping one season does not drop the others.
            var seasons = titles.GetValueOrDefault(key)?.Seasons ?? [];
            // Seasons are keyed by their number as an invariant-culture string.
            if (season is not null) seasons[season.SeasonNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)] = season;
            titles[key] = new TitleSnapshot(detail, seasons);

            // The poster, the backdrop and every episode still are passed on, nulls included.
            List<string?> images = [detail.PosterUrl, detail.BackdropUrl];
            images.AddRange(season?.Episodes.Select(e => e.StillUrl) ?? []);
            OfflineImages.Save(images);
        }

        /// <summary>Keeps a season page's own copy of a series whose title page was not opened
        /// first, but only for a series already kept for some other reason.</summary>
        public void Remember(SeasonDetail season, MediaDetail detail)
        {
            // A series with no snapshot is not kept from a season page alone.
            if (Snapshot(detail.Category, detail.Id) is null) return;
            Remember(detail, season);
            Save();
        }

        /// <summary>Called from playback as it reports in for an episode we have downloaded: where
        /// it got to and where we think the account stands.</summary>
        public void RecordPosition(PlayTarget target, double position, double? duration, bool synced)
        {
            if (Item(target) is not { } item) return;
            // A report without a duration keeps the earlier one. PositionUnsynced is set whenever
            // the report says the account was not updated.
            Update(item.Id, i => i with { Position = position, Duration = duration ?? i.Duration, PositionUnsynced = !synced });
            Save();
        }

        /// <summary>Pushes anything kept while the connection was away back to the account.</summary>
        public async Task SyncPositionsAsync(GardanorApi api)
        {
            // Oldest first. ToList copies the selection because Update replaces Items while the
            // loop runs.
            foreach (var item in Items.Where(i => i.PositionUnsynced && i.Position is > 0).OrderBy(i => i.AddedAt).ToList())
            {
                try
                {
                    await api.SaveProgress(new SaveProgressBody
                    {
                        Category = item.Category,
                        TmdbId = item.TmdbId,
                        Season = item.Season,
                        Episode = item.Episode,
                        PositionSeconds = Math.Floor(item.Position!.Value),
                        DurationSeconds = item.Duration is > 0 ? Math.Floor(item.Duration.Value) : null,
                    });
                }
                catch (Exception failure) when (failure is ApiException or HttpRequestException)
                {
                    // Leaves this item and every later one flagged, so the next call sends them
                    // again in the same order.
                    break;
                }
                // Cleared only once the server call has returned without an error.
                Update(item.Id, i => i with { PositionUnsynced = false });
            }
            // Saves once at the end, after a break as well.
            Save();
        }

        public void Pause(string id)
        {
            // Cancels the transfer and frees the slot for the next queued item. A Done item stays
            // Done.
            if (running?.Id == id) StopRunning();
            Update(id, i => i.State == DownloadItem.States.Done ? i : i with { State = DownloadItem.States.Paused, Message = null });
            Save();
            Pump();
        }

        public void Resume(string id)
        {
            // Any item goes back to Queued. Its Path is kept, so the next transfer continues from
            // the ".part" already on disk.
            Update(id, i => i with { State = DownloadItem.States.Queued, Message = null });
            Save();
            Pump();
        }

        public void Delete(string id)
        {
            var item = Items.FirstOrDefault(i => i.Id == id);
            if (item is null) return;
            // Only a finished file is reported as freed, using TotalBytes or else BytesDone.
            var freed = item.State == DownloadItem.States.Done ? Versions.Size(item.TotalBytes ?? item.BytesDone) : null;
            Remove(id, deleteFile: true);
            if (freed is not null) toasts.Show("Deleted · " + freed + " freed");
        }

        public void DeleteTitle(MediaCategory category, int tmdbId)
        {
            var items = OfTitle(category, tmdbId);
            // Sums only finished items, counting a missing TotalBytes as 0. A toast is shown only
            // when Versions.Size gives a value.
            var freed = Versions.Size(items.Where(i => i.State == DownloadItem.States.Done).Sum(i => i.TotalBytes ?? 0));
            foreach (var item in items) Remove(item.Id, deleteFile: true);
            if (freed is not null) toasts.Show("Deleted · " + freed + " freed");
        }

        public static void ShowInExplorer(DownloadItem item)
        {
            // Explorer's /select switch with the quoted path opens the folder with that file
            // highlighted.
            if (item.Path is { } path && File.Exists(path)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
        }

        private void Remove(string id, bool deleteFile)
        {
            // Cancels the transfer before its files are deleted and the item is dropped.
            if (running?.Id == id) StopRunning();
            if (Items.FirstOrDefault(i => i.Id == id) is not { } item) return;
            if (deleteFile && item.Path is { } path)
            {
                TryDelete(path);
                // An unfinished download exists only as the ".part" beside the final name.
                TryDelete(path + ".part");
                // Walks up from the file's folder, deleting folders left empty.
                PruneEmptyFolders(Path.GetDirectoryName(path));
            }
            Items = Items.Where(i => i.Id != id).ToList();
            Save();
            // Removing the running item frees the slot, so Pump may start the next one.
            Pump();
        }

        private static void TryDelete(string path)
        {
            // A locked or protected file stays on disk, and the removal goes ahead anyway.
            try { File.Delete(path); }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
        }

        private static void PruneEmptyFolders(string? directory)
        {
            // Trimmed so that the equality test below matches the root whether or not it ends in a
            // backslash.
            var root = Folder.TrimEnd('\\');
            // For example, deleting the last episode removes "Season 01", then the show folder if
            // it is empty, then "Shows" if it is empty. The walk stops at the first folder with
            // anything in it and never deletes the root or anything outside it.
            while (directory is not null && directory.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !directory.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (Directory.EnumerateFileSystemEntries(directory).Any()) return;
                    Directory.Delete(directory);
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return; }
                directory = Path.GetDirectoryName(directory);
            }
        }

        private void Pump()
        {
            // Only one transfer runs at a time, and a new one starts only from here.
            if (running is not null) return;
            var next = Items.FirstOrDefault(i => i.State == DownloadItem.States.Queued);
            if (next is null)
            {
                // With nothing queued, the system is allowed to sleep again.
                KeepAwake(false);
                return;
            }
            KeepAwake(true);
            var cancel = new CancellationTokenSource();
            running = (next.Id, cancel);
            // The continuation runs whether the task ends normally, cancelled or faulted, and it
            // runs on the captured UI context, so Pump must be called from the UI thread.
            _ = RunAsync(next.Id, cancel.Token).ContinueWith(_ =>
            {
                // If Pause or Remove already cleared or replaced running, that path called Pump
                // itself. Returning here avoids starting a second transfer. The source, not the
                // id, tells this run apart from a later run of the same item after a resume.
                if (running?.Source != cancel) return;
                running = null;
                Pump();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void StopRunning()
        {
            running?.Source.Cancel();
            running = null;
        }

        /// <summary>The address and name one start from the provider resolved to. It goes away
        /// with that URL, so a paused download redoes the resolve and carries on.</summary>
        private sealed record Link(string Url, string? Filename);

        private async Task RunAsync(string id, CancellationToken cancel)
        {
            try
            {
                // Preparing covers choosing a version and resolving an address.
                Set(id, DownloadItem.States.Preparing);
                var item = Items.First(i => i.Id == id);

                // When the item carries no version and AddedFor returns null, the first result
                // from SourceLookup is chosen and stored on the item.
                if (item.Source is null && Graph.Current.Files.AddedFor(item.Target) is null)
                {
                    var sources = await SourceLookup.LoadAsync(item.Target.SourceTarget, Graph.Api, null, default);
                    // With no version at all, the item fails with this message.
                    var best = sources.Sources.FirstOrDefault() ?? throw new DownloadFailure("No versions found for this one yet");
                    Update(id, i => i with { Source = best });
                }

                // Read again, because Update replaced the record with one that now holds the
                // chosen source.
                item = Items.First(i => i.Id == id);
                var source = item.Source;
                var link = await ResolveAsync(id, source, item.Target, cancel);
                // A path chosen earlier is kept, so a resumed download writes to the same file and
                // ".part" even if the new link gives a different name.
                var path = item.Path ?? Destination(item, link.Filename, link.Url);
                Update(id, i => i with { Path = path, Filename = link.Filename });

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var partial = path + ".part";
                // Checked only when the version states a size, and only for the remaining bytes.
                // With 4 GB expected and 1 GB done, HasSpace needs 3 GB plus its headroom.
                if (source?.SizeBytes is { } expected && !HasSpace(expected - item.BytesDone, path))
                    throw new DownloadFailure("Not enough space in " + FolderLabel);

                // Both counters live for this one run, so a pause and resume starts them again at
                // zero.
                var retries = 0;
                var renewals = 0;
                while (true)
                {
                    // Set on every pass, which also clears a "Waiting for network" message once a
                    // new attempt starts. A pause or delete while the link was resolved has already
                    // set the state, so the run stops here instead of marking it Downloading.
                    cancel.ThrowIfCancellationRequested();
                    Set(id, DownloadItem.States.Downloading);
                    try
                    {
                        var total = await TransferAsync(id, link.Url, partial, cancel);
                        // The final name appears only after the whole body is written. Until then
                        // only ".part" exists.
                        File.Move(partial, path, overwrite: true);
                        Update(id, i => i with { State = DownloadItem.States.Done, BytesDone = total, TotalBytes = total, Message = null, FinishedAt = DateTime.UtcNow });
                        Save();
                        // The toast waits until no other item of the same title is queued, so a
                        // season download announces itself once, when its last queued episode
                        // finishes.
                        if (!Items.Any(i => i.TitleKey == item.TitleKey && i.State == DownloadItem.States.Queued))
                        {
                            toasts.Show("Downloaded " + Format.Dots(item.Title, item.Season is { } season ? Format.EpisodeCode(season, item.Episode.GetValueOrDefault()) : null));
                        }
                        return;
                    }
                    catch (LinkExpired) when (renewals < 3)
                    {
                        // Up to three fresh addresses per run. A fourth LinkExpired reaches the
                        // outer catch and fails the item with "The link stopped working".
                        renewals++;
                        link = await ResolveAsync(id, source, item.Target, cancel);
                    }
                    catch (HttpRequestException) when (retries < NetworkRetries && !cancel.IsCancellationRequested)
                    {
                        retries++;
                        // Paused with a message, so Load turns it back into Queued if the app
                        // restarts during the wait, while a user's plain pause stays paused.
                        Update(id, i => i with { State = DownloadItem.States.Paused, Message = "Waiting for network" });
                        // Cancelling during the wait throws OperationCanceledException, which the
                        // outer catch handles.
                        await Task.Delay(TimeSpan.FromSeconds(15), cancel);
                        // Every fourth retry, about once a minute, fetches a new address. If that
                        // fails, the previous address is tried again.
                        if (retries % 4 == 0)
                        {
                            try { link = await ResolveAsync(id, source, item.Target, cancel); }
                            catch (Exception failure) when (failure is ApiException or HttpRequestException or DownloadFailure) { }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the state is left as Pause or Remove set it; this only saves the
                // progress so far.
                Save();
            }
            catch (IOException full) when ((full.HResult & 0xFFFF) is 39 or 112)
            {
                // The low 16 bits of HResult hold the Windows error code, and these two codes are
                // the ones treated here as a full disk.
                Fail(id, "Not enough space in " + FolderLabel);
            }
            catch (LinkExpired)
            {
                Fail(id, "The link stopped working");
            }
            catch (Exception failure) when (failure is ApiException or HttpRequestException or IOException or UnauthorizedAccessException or DownloadFailure)
            {
                // These fail the item with the exception's own message. Other exception types
                // fault the task, and Pump's continuation still frees the slot.
                Fail(id, failure.Message);
            }
        }

        /// <summary>Has playback resolve a fresh address for the version, showing its progress
        /// while it prepares.</summary>
        private async Task<Link> ResolveAsync(string id, StreamSource? source, PlayTarget target, CancellationToken cancel)
        {
            // Each progress report from the player is written to PrepareProgress, and the value is
            // cleared once an address is in hand.
            var link = await player.ResolveLinkAsync(target, source, progress => Update(id, i => i with { PrepareProgress = progress }), cancel);
            Update(id, i => i with { PrepareProgress = null });
            return new Link(link.Url, link.Filename);
        }

        /// <summary>Carries on from whatever part is already on disk; a body that ends short
        /// counts as a dropped connection.</summary>
        private async Task<long> TransferAsync(string id, string url, string partial, CancellationToken cancel)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The resume offset is the size of the ".part" left by earlier attempts.
            var from = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // An open-ended range asks for everything from that byte to the end.
            if (from > 0) request.Headers.Range = new RangeHeaderValue(from, null);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            // These statuses are taken to mean the address no longer works, which lets RunAsync
            // fetch a new one instead of counting a network retry.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
                throw new LinkExpired();
            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && from > 0) return from; // already have all of it
            if (!response.IsSuccessStatusCode) throw new DownloadFailure($"The download stopped (HTTP {(int)response.StatusCode})");

            var resumed = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // A server that ignores Range answers 200 with the whole file. The offset falls back
            // to 0, and FileMode.Create below empties the ".part".
            if (!resumed) from = 0;
            // When resumed, the full length comes from Content-Range, otherwise from
            // Content-Length. Either may be missing, leaving total null.
            long? total = resumed ? response.Content.Headers.ContentRange?.Length : response.Content.Headers.ContentLength;

            await using (var stream = await response.Content.ReadAsStreamAsync(cancel))
            {
                // Appends after the bytes already held when resumed. FileShare.Read lets other
                // readers open the file while it grows, and FileShare.Delete lets a delete remove
                // it while the cancelled transfer still holds it open.
                await using var file = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete, 1024 * 1024, useAsync: true);
                var buffer = new byte[1024 * 1024];
                var done = from;
                var reported = DateTime.MinValue;
                int read;
                while ((read = await ReadBodyAsync(stream, buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Progress is pushed to Items at most twice a second, whatever the read rate.
                    if (DateTime.UtcNow - reported > TimeSpan.FromMilliseconds(500))
                    {
                        reported = DateTime.UtcNow;
                        // Copied into a local so the queued update keeps this value rather than a
                        // later one.
                        var bytes = done;
                        Update(id, i => i with { BytesDone = bytes, TotalBytes = total ?? i.TotalBytes, State = DownloadItem.States.Downloading, Message = null });
                        if (DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(10)) Save();
                    }
                }
                // A short body with a known length is raised as a network error, so RunAsync waits
                // and retries, and the next attempt resumes from the ".part" length.
                if (total is { } expected && done < expected) throw new HttpRequestException("The connection dropped");
                return done;
            }
        }

        /// <summary>The next piece of the body. A read that fails, as when the connection drops
        /// mid-body, counts as a dropped connection too, so RunAsync waits and resumes.</summary>
        private static async Task<int> ReadBodyAsync(Stream body, byte[] buffer, CancellationToken cancel)
        {
            try { return await body.ReadAsync(buffer, cancel); }
            catch (IOException dropped) { throw new HttpRequestException("The connection dropped", dropped); }
        }

        private void Fail(string id, string message)
        {
            Update(id, i => i with { State = DownloadItem.States.Failed, Message = message });
            Save();
        }

        private void Set(string id, DownloadItem.States state) => Update(id, i => i with { State = state, Message = null });

        private void Update(string id, Func<DownloadItem, DownloadItem> change)
        {
            // Calls from other threads are posted to the UI dispatcher, so Items is only ever
            // reassigned on the UI thread. A posted change lands later, after the caller has moved
            // on.
            var dq = App.Ui;
            if (dq is not null && !dq.HasThreadAccess)
            {
                dq.TryEnqueue(() => Update(id, change));
                return;
            }
            // The list is replaced rather than edited, so the property raises its change
            // notification.
            Items = Items.Select(i => i.Id == id ? change(i) : i).ToList();
        }

        /// <summary>One folder per film or show; the extension comes from whatever name the
        /// server gave, or the address, else mkv.</summary>
        private static string Destination(DownloadItem item, string? filename, string url)
        {
            // The first extension of one to four characters wins: from the server's file name,
            // then from the URL path, which excludes the query. A URL ending in "/video.mp4?t=1"
            // with no file name gives "mp4", and nothing usable gives "mkv".
            var extension = new[] { Path.GetExtension(filename ?? ""), Path.GetExtension(new Uri(url).AbsolutePath) }
                .Select(e => e.TrimStart('.')).FirstOrDefault(e => e.Length is > 0 and <= 4) ?? "mkv";
            // "Title (Year)", or just the title when the year is unknown.
            var name = Clean(item.Year is null ? item.Title : item.Title + " (" + item.Year + ")");

            // For example, "Shows\Title (2020)\Season 01\Title - S01E02 - Pilot.mkv". The episode
            // name part is dropped when it is missing or cleans to nothing.
            if (item.Season is { } season && item.Episode is { } episode)
                return Path.Combine(Folder, "Shows", name, $"Season {season:00}",
                    Clean(string.Join(" - ", new[] { Clean(item.Title), $"S{season:00}E{episode:00}", item.EpisodeName is null ? null : Clean(item.EpisodeName) }.Where(p => !string.IsNullOrEmpty(p))))
                    + "." + extension);

            // For example, "Movies\Title (2020)\Title (2020).mkv".
            return Path.Combine(Folder, "Movies", name, name + "." + extension);
        }

        private static string Clean(string name)
        {
            var banned = Path.GetInvalidFileNameChars();
            // Characters not allowed in file names become spaces, then spaces and dots are trimmed
            // from both ends, so "What?." becomes "What".
            return new string(name.Select(c => banned.Contains(c) ? ' ' : c).ToArray()).Trim().Trim('.').Trim();
        }

        /// <summary>A little headroom has to stay: a nearly full disk is worth more than one file.</summary>
        private static bool HasSpace(long bytes, string path)
        {
            // Requires 1 GiB free beyond the bytes asked for. If the drive cannot be queried, the
            // download is allowed.
            try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace > bytes + 1024L * 1024 * 1024; }
            catch (Exception failure) when (failure is IOException or ArgumentException or UnauthorizedAccessException) { return true; }
        }

        private void Load()
        {
            try
            {
                if (!File.Exists(indexFile)) return;
                // Older indexes were a bare array of items; read one written that way too rather
                // than dropping those downloads.
                var text = File.ReadAllText(indexFile);
                List<DownloadItem> loaded;
                // An index that begins with "[" is the bare-array form, which carries no title
                // snapshots.
                if (text.TrimStart().StartsWith('['))
                {
                    loaded = JsonSerializer.Deserialize<List<DownloadItem>>(text, Transport.Json) ?? [];
                }
                else
                {
                    var index = JsonSerializer.Deserialize<DownloadIndex>(text, Transport.Json);
                    loaded = index?.Items ?? [];
                    foreach (var (key, snapshot) in index?.Titles ?? []) titles[key] = snapshot;
                }
                // Items caught mid-transfer are queued again, and so are items paused while
                // waiting for network, which carry a message. A pause the user chose has no
                // message and stays paused.
                Items = loaded.Select(i =>
                    i.State is DownloadItem.States.Preparing or DownloadItem.States.Downloading ? i with { State = DownloadItem.States.Queued }
                    : i.State == DownloadItem.States.Paused && i.Message is not null ? i with { State = DownloadItem.States.Queued, Message = null }
                    : i).ToList();
            }
            catch (Exception failure) when (failure is IOException or JsonException or NotSupportedException) { }
            // Posted to the dispatcher, so queued work starts only after the constructor has
            // returned.
            if (Items.Any(i => i.State == DownloadItem.States.Queued)) App.Ui?.TryEnqueue(Pump);
        }

        private void Save()
        {
            lastSave = DateTime.UtcNow;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(indexFile)!);
                // Snapshots whose title has no remaining item are not written, which prunes them
                // from the file.
                var titles = this.titles.Where(t => Items.Any(i => i.TitleKey == t.Key)).ToDictionary(t => t.Key, t => t.Value);
                // Always written in the versioned form; Load still reads either form.
                File.WriteAllText(indexFile, JsonSerializer.Serialize(new DownloadIndex(1, Items.ToList(), titles), Transport.Json));
            }
            catch (IOException) { }
        }

        /// <summary>
        /// An expected failure whose message is shown to the user on the item.
        /// </summary>
        private sealed class DownloadFailure(string message) : Exception(message);

        /// <summary>
        /// Makes RunAsync resolve a new address, up to three times per run.
        /// </summary>
        private sealed class LinkExpired : Exception;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>
        /// Turned on when a transfer starts and off when Pump finds nothing queued. kernel32 is
        /// only there on Windows; elsewhere (the tests) the queue runs without it.
        /// </summary>
        private static void KeepAwake(bool on)
        {
            if (OperatingSystem.IsWindows()) SetThreadExecutionState(on ? 0x80000000 | 0x00000001u : 0x80000000); // continuous, plus system required while on
        }
    }
}
