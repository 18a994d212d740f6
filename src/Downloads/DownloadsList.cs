/*
 * Merges three download sources into one immutable row list for the shelf: local jobs from
 * Downloads, and NAS jobs and added titles from LocalFiles. Each source item is mapped to a
 * DownloadRows job shape by the static mappers below. DownloadRows.Build then combines these with
 * the cleared ids and the start of today into Rows. A change to any of the three watched source
 * properties triggers a full Rebuild, and reassigning Rows is what tells views to redraw.
 * Dismissing either acts on the source or adds ids to the cleared set, which is also persisted in
 * LocalSettings.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;
using Gardanor.Components;
using Gardanor.Data;
using Gardanor.Local;
using Gardanor.Theme;

namespace Gardanor.Downloads;

/// <summary>One list merging this computer's jobs, the NAS's, and
/// requests still fetching from a source. Rebuilt only when a source changes;
/// the list is built whole and swapped in via <c>Rows</c>.</summary>
public sealed partial class DownloadsList : ObservableObject
{
    /// <summary>
    /// The generated Rows property raises PropertyChanged for "Rows" when a rebuilt list is
    /// assigned, and the panel redraws only on that name.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<DownloadRows.Row> rows = [];

    private readonly Downloads downloads;
    private readonly LocalFiles files;
    private readonly ToastCenter toasts;
    /// <summary>
    /// Ids of hidden rows, seeded from LocalSettings so hidden rows stay hidden across runs; Hide
    /// replaces the set rather than mutating it.
    /// </summary>
    private HashSet<string> cleared;

    public DownloadsList(Downloads downloads, LocalFiles files,
        ToastCenter toasts)
    {
        cleared = [.. LocalSettings.ClearedDownloads];
        this.downloads = downloads;
        this.files = files;
        this.toasts = toasts;
        // Both sources share one handler, which filters by property name.
        downloads.PropertyChanged += OnSourceChanged;
        files.PropertyChanged += OnSourceChanged;
        Rebuild();
    }

    private void OnSourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three list properties change the rows; every other notification is ignored.
        if (e.PropertyName is nameof(Gardanor.Downloads.Downloads.Items)
            or nameof(LocalFiles.NasDownloads) or nameof(LocalFiles.Added))
            Rebuild();
    }

    /// <summary>
    /// Computed from Rows with no change notification of its own, so Rebuild raises it by hand.
    /// </summary>
    public int ActiveCount => Rows.Count(row => row.Active);

    /// <summary>Re-poll the sources, not just redraw.</summary>
    public void Refresh()
    {
        // NAS watching starts only when the drive option is available, while added titles are
        // always refreshed. Neither task is awaited, so results arrive later through the source
        // change notifications.
        if (DownloadChoice.IsAvailable)
            files.WatchNasDownloadsAsync();
        files.RefreshAddedAsync();
    }

    public void Rebuild()
    {
        // Computed once per rebuild and handed to Build for every row.
        var today = DownloadRows.StartOfToday(DateTimeOffset.Now);
        // An unavailable source contributes an empty sequence instead of its current items.
        var computer = Downloads.IsAvailable
            ? downloads.Items.Select(Computer)
            : [];
        var drive = DownloadChoice.IsAvailable
            ? files.NasDownloads.Select(Drive)
            : [];
        var added = files.Added.Select(Added);
        Rows = DownloadRows.Build(computer, drive, added, cleared, today);
        // ActiveCount depends on Rows but is not an observable property itself.
        OnPropertyChanged(nameof(ActiveCount));
    }

    /// <summary>Dismiss one row's worth of state: a local job's UI
    /// state, a NAS job's API state, or an added title's hidden flag.</summary>
    public async Task DismissAsync(DownloadRows.Row row)
    {
        // Active NAS rows are cancelled through the API, and nothing happens if the job has
        // already left NasDownloads. A returned failure message is shown as a six-second toast.
        if (row.Active && row.Where is DownloadRows.Where.Drive)
        {
            var job = files.NasDownloads.FirstOrDefault(d => d.Id == row.JobId);
            if (job is not null &&
                await files.CancelNasDownloadAsync(job) is { } failure)
                toasts.Show(failure, duration: 6);
        }
        else if (row.Active && row.Where is DownloadRows.Where.Computer)
        {
            // Computer builds JobId as Id@Ticks, so the part before '@' is the item id: "7@42"
            // gives "7".
            downloads.Delete(row.JobId.Split('@')[0]);
        }
        else
        {
            // Finished rows from any source, and active added titles, are only hidden and never
            // cancelled.
            Hide([row.Id]);
        }
    }

    public void ClearFinished() =>
        Hide(Rows.Where(row => !row.Active).Select(row => row.Id));

    private void Hide(IEnumerable<string> ids)
    {
        // The persisted list is a plain sequence, so it is deduplicated with Distinct, while the
        // set deduplicates by itself.
        cleared = [.. cleared, .. ids];
        LocalSettings.ClearedDownloads =
            [.. LocalSettings.ClearedDownloads.Concat(ids).Distinct()];
        Rebuild();
    }

    // --- Stored times are naive text in UTC ---

    private static DateTimeOffset Utc(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Text without an offset is read as UTC, and unparsable text becomes MinValue instead of
    /// throwing.
    /// </summary>
    private static DateTimeOffset Parse(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var date)
            ? date : DateTimeOffset.MinValue;

    // --- Mapping onto the shared core's shapes ---

    private static DownloadRows.ComputerJob Computer(DownloadItem item)
    {
        // Any state not listed here is treated as Done.
        var phase = item.State switch
        {
            DownloadItem.States.Queued => DownloadRows.ComputerPhase.Waiting,
            DownloadItem.States.Preparing => DownloadRows.ComputerPhase.Preparing,
            DownloadItem.States.Downloading => DownloadRows.ComputerPhase.Downloading,
            DownloadItem.States.Paused => DownloadRows.ComputerPhase.Paused,
            DownloadItem.States.Failed => DownloadRows.ComputerPhase.Failed,
            _ => DownloadRows.ComputerPhase.Done,
        };
        // Preparing reports its own progress, 0..1 like the fraction, scaled to a percent. Otherwise
        // the fraction is scaled (0.25 becomes 25) only when the total size is known; null marks an
        // unknown percentage.
        double? progress = phase == DownloadRows.ComputerPhase.Preparing
            ? item.PrepareProgress * 100
            : item.TotalBytes is > 0 ? item.Fraction * 100 : null;
        // A season with no episode formats as episode 0.
        string? episode = item.Season is { } s
            ? Gardanor.Data.Format.EpisodeCode(s, item.Episode ?? 0) : null;
        // The AddedAt ticks keep the row id distinct when the same item id is queued again, and
        // DismissAsync splits them back off. The row time is the finish time when set, else the
        // add time.
        return new DownloadRows.ComputerJob(
            $"{item.Id}@{item.AddedAt.Ticks}", item.Title, episode, phase,
            progress, Utc(item.FinishedAt ?? item.AddedAt));
    }

    /// <summary>
    /// Any status besides Pending and Done maps to Failed.
    /// </summary>
    private static DownloadRows.DriveJob Drive(NasDownload job) =>
        new(job.Id, job.DriveName, job.Title,
            job.Status switch
            {
                NasDownloadStatus.Pending => DownloadRows.DriveStatus.Pending,
                NasDownloadStatus.Done => DownloadRows.DriveStatus.Done,
                _ => DownloadRows.DriveStatus.Failed,
            },
            job.Progress, Parse(job.CreatedAt));

    /// <summary>
    /// Unlisted statuses count as still getting, and the bool passed is whether a remote id exists.
    /// </summary>
    private static DownloadRows.AddedJob Added(CollectionItem item) =>
        new(item.Id, item.Title,
            item.Status switch
            {
                Gardanor.Api.PlaybackStatus.Ready => DownloadRows.AddedStatus.Ready,
                Gardanor.Api.PlaybackStatus.Failed => DownloadRows.AddedStatus.Failed,
                _ => DownloadRows.AddedStatus.Getting,
            },
            item.RemoteId is not null, item.RemoteProgress * 100,
            Parse(item.CreatedAt), Parse(item.UpdatedAt));
}
