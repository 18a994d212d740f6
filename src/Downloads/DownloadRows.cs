/*
 * Maps three kinds of job record onto one Row shape and merges them into the Downloads shelf's list.
 * Each mapper picks the row's state text, active flag, progress and Ok outcome from the job's
 * phase. It also prefixes the job id with its kind, so that ids from different stores cannot
 * collide. Build runs all three mappers and drops the null rows. It keeps active rows and recent
 * rows that haven't been cleared, then sorts active first and newest next. StartOfToday supplies
 * the cutoff Build takes as since, and OverallProgress averages whatever rows it is given.
 */
namespace Gardanor.Downloads;

/// <summary>
/// Building the Downloads shelf: one row per job it shows — onto this
/// computer, onto a network drive, or added to the library — newest first, the ACTIVE ones floated
/// to the top. State lives in the stores that own it; this just shapes it for the panel.
/// </summary>
public static class DownloadRows
{
    public enum Where { Computer, Drive, Added }

    /// <summary>This computer's copy job: waiting, getting ready, downloading, paused part-way,
    /// failed or done.</summary>
    public enum ComputerPhase { Waiting, Preparing, Downloading, Paused, Failed, Done }

    /// <summary>A network-drive copy: still saving, saved, or failed.</summary>
    public enum DriveStatus { Pending, Done, Failed }

    /// <summary>A file being added to the library: still being fetched, ready to play, or failed.</summary>
    public enum AddedStatus { Getting, Ready, Failed }

    /// <param name="Progress">0–100 when the copy knows how much it’s moved; null when it
    /// doesn’t — the row then carries no number.</param>
    public sealed record ComputerJob(
        string Id, string Title, string Detail,
        ComputerPhase Phase, double? Progress, DateTimeOffset At);

    /// <summary>
    /// DriveName becomes the row's Place text, and Progress is read only while the status is
    /// Pending.
    /// </summary>
    public sealed record DriveJob(
        string Id, string DriveName, string Title,
        DriveStatus Status, double? Progress, DateTimeOffset CreatedAt);

    /// <param name="HandedOver">Only a job still being fetched that is handed over gets a row.</param>
    public sealed record AddedJob(
        string Id, string Title,
        AddedStatus Status, bool HandedOver,
        double? Progress, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

    /// <summary>Progress is 0–100, or null for "have no idea how far".</summary>
    public sealed record Row(
        string Id, string Title, string? Detail,
        Where Where, string Place, bool Active, string State, double? Progress, bool? Ok, DateTimeOffset At)
    {
        /// <summary>The row’s id without its kind prefix — the id of the job behind it.</summary>
        public string JobId => Id[(Id.IndexOf(':') + 1)..];
    }

    /// <summary>
    /// Passes null through and clamps anything else into 0–100, so 130 becomes 100 and -5 becomes
    /// 0.
    /// </summary>
    private static double? Pct(double? value) => value is null ? null : Math.Clamp(value.Value, 0, 100);

    /// <summary>
    /// Waiting, Preparing, Downloading and Paused count as active. Failed and every other phase are
    /// finished rows with no progress and an Ok of false or true. Waiting always drops any progress
    /// the job carries.
    /// </summary>
    private static Row FromComputer(ComputerJob job)
    {
        // JobId strips everything up to the first colon, so a job id that itself holds a colon
        // survives intact: "computer:a:b" gives back "a:b".
        var id = "computer:" + job.Id;
        return job.Phase switch
        {
            ComputerPhase.Waiting      => new(id, job.Title, job.Detail, Where.Computer, "This computer", true, "Waiting", null, null, job.At),
            ComputerPhase.Preparing   => new(id, job.Title, job.Detail, Where.Computer, "This computer", true, "Getting it ready", Pct(job.Progress), null, job.At),
            ComputerPhase.Downloading => new(id, job.Title, job.Detail, Where.Computer, "This computer", true, "Downloading", Pct(job.Progress), null, job.At),
            ComputerPhase.Paused      => new(id, job.Title, job.Detail, Where.Computer, "This computer", true, "Paused", Pct(job.Progress), null, job.At),
            ComputerPhase.Failed      => new(id, job.Title, job.Detail, Where.Computer, "This computer", false, "Couldn’t download", null, false, job.At),
            _                         => new(id, job.Title, job.Detail, Where.Computer, "This computer", false, "Downloaded", null, true, job.At),
        };
    }

    /// <summary>
    /// Pending is the only active status. Any status other than Pending or Done is shown as failed,
    /// and the row is always dated by CreatedAt.
    /// </summary>
    private static Row FromDrive(DriveJob job)
    {
        var id = "drive:" + job.Id;
        return job.Status switch
        {
            DriveStatus.Pending => new(id, job.Title, null, Where.Drive, job.DriveName, true, "Saving", Pct(job.Progress), null, job.CreatedAt),
            DriveStatus.Done    => new(id, job.Title, null, Where.Drive, job.DriveName, false, "Saved", null, true, job.CreatedAt),
            _                   => new(id, job.Title, null, Where.Drive, job.DriveName, false, "Couldn’t save", null, false, job.CreatedAt),
        };
    }

    /// <returns>null for a job still being fetched that isn’t handed over.</returns>
    private static Row? FromAdded(AddedJob job)
    {
        var id = "added:" + job.Id;
        // Failed and Ready rows are finished and dated by UpdatedAt, while a row still being
        // fetched is dated by CreatedAt.
        if (job.Status == AddedStatus.Failed)
            return new(id, job.Title, null, Where.Added, "Your files", false, "Couldn’t get it", null, false, job.UpdatedAt);
        if (job.Status == AddedStatus.Ready)
            return new(id, job.Title, null, Where.Added, "Your files", false, "Ready to play", null, true, job.UpdatedAt);
        // This null is the row Build removes with OfType<Row>, so an unhanded job never appears,
        // even while it is active.
        if (!job.HandedOver) return null;
        // A progress of null, 0 or below reads as unknown; 42 stays 42 and 150 is clamped to 100.
        var pct = job.Progress is > 0 ? Pct(job.Progress) : null; // no progress above 0 reads as unknown
        return new(id, job.Title, null, Where.Added, "Your files", true, "Getting it", pct, null, job.CreatedAt);
    }

    /// <summary>The Downloads shelf’s rows, newest first, active ones floated to the top.
    /// Active rows always show; the others only when they’re from <paramref name="since"/> on
    /// and not in <paramref name="cleared"/>.</summary>
    public static IReadOnlyList<Row> Build(
        IEnumerable<ComputerJob> computer, IEnumerable<DriveJob> drives, IEnumerable<AddedJob> added,
        IReadOnlySet<string> cleared, DateTimeOffset since) =>
        computer.Select(FromComputer).Concat(drives.Select(FromDrive))
            .Concat(added.Select(FromAdded)).OfType<Row>()
            .Where(row => row.Active || (row.At >= since && !cleared.Contains(row.Id)))
            .OrderByDescending(row => row.Active).ThenByDescending(row => row.At)
            .ToList();

    /// <summary>The mean progress of the rows that report one, or null when none does.</summary>
    public static double? OverallProgress(IEnumerable<Row> rows)
    {
        // Rows without a number are skipped rather than counted as zero, so 20, null and 60
        // average to 40.
        var values = rows.Where(row => row.Progress is not null).Select(row => row.Progress!.Value).ToList();
        // An empty list returns null here, because Average throws on an empty sequence.
        return values.Count == 0 ? null : values.Average();
    }

    /// <summary>Midnight of <paramref name="now"/>’s date at its offset — the “is this job recent” cutoff.</summary>
    public static DateTimeOffset StartOfToday(DateTimeOffset now) =>
        new(now.Date, now.Offset);
}
