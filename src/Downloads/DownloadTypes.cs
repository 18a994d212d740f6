/*
 * Describes each downloaded video file as an immutable DownloadItem record, and a versioned
 * DownloadIndex holds a list of these records plus a TitleSnapshot per title key. Each item
 * carries identity, progress, state and resume fields. Changes are made by building new copies,
 * because every property is init-only. Fraction is computed from the byte counts: 50 of 200 bytes
 * gives 0.25, 300 of 200 is capped at 1, and a null or zero total gives 0. Key builds the strings
 * that identify titles and episodes.
 */
using Gardanor.Api;
using Gardanor.Play;

namespace Gardanor.Downloads;

/// <summary>
/// One download — a single video file pulled to disk. The queue holds one per file.
/// </summary>
public sealed record DownloadItem
{
    public required string Id { get; init; }

    /// <summary>
    /// Category and TmdbId together make up the TitleKey, and Category's Wire() text is the prefix
    /// of every key.
    /// </summary>
    public required MediaCategory Category { get; init; }
    public required int TmdbId { get; init; }
    public required string Title { get; init; }
    public string? Year { get; init; }
    public string? PosterUrl { get; init; }
    public string? BackdropUrl { get; init; }

    /// <summary>
    /// Key adds an episode suffix only when Season and Episode are both set, so an item with just
    /// one of them gets the plain title key. These fields and EpisodeName are also passed into
    /// Target.
    /// </summary>
    public int? Season { get; init; }
    public int? Episode { get; init; }
    public string? EpisodeName { get; init; }

    /// <summary>
    /// The stream this points at.
    /// </summary>
    public StreamSource? Source { get; init; }

    /// <summary>
    /// The file name the resolved link came with, when the server gave one; only its extension
    /// is used for the file on disk.
    /// </summary>
    public string? Filename { get; init; }

    /// <summary>
    /// The downloaded file on disk, under the download folder: <c>Movies\Dune (2021)\Dune (2021).mp4</c>,
    /// <c>Shows\Show\Season 01\Show - S01E02 - Episode.mp4</c>. Null until the prepare has named it.
    /// </summary>
    public string? Path { get; init; }

    // ---- Progress, as the client shows it

    /// <summary>What has landed on disk so far.</summary>
    public long BytesDone { get; init; }

    /// <summary>The whole file's size. Null until it is known.</summary>
    public long? TotalBytes { get; init; }

    /// <summary>
    /// The prepare's own progress. Null when it never ran.
    /// </summary>
    public double? PrepareProgress { get; init; }

    /// <summary>What the worker is doing with it.</summary>
    public States State { get; init; } = States.Queued;

    /// <summary>The last failure message, for the row.</summary>
    public string? Message { get; init; }

    /// <summary>
    /// AddedAt is not required, so an initializer that leaves it out gets DateTime's default value.
    /// </summary>
    public DateTime AddedAt { get; init; }
    public DateTime? FinishedAt { get; init; }

    // ---- Resume
    //
    // These are the same seconds the online Continue Watching row stores, and they
    // deliberately share that row: a title watched online and one offline are one
    // record, not two.

    public double? Position { get; init; }
    /// <summary>
    /// Position and Duration are seconds and stay null until a value is set.
    /// </summary>
    public double? Duration { get; init; }

    /// <remarks>
    /// True when the last sync <i>failed</i>. Sticky until a sync succeeds.
    /// </remarks>
    public bool PositionUnsynced { get; init; }

    /// <summary>
    /// The title's own key — category and id only, without any season or episode.
    /// </summary>
    public string TitleKey => Key(Category, TmdbId, null, null);

    /// <summary>
    /// The byte fraction done, 0..1, capped at 1. Zero while the total size is unknown.
    /// </summary>
    public double Fraction => TotalBytes is > 0
        ? Math.Min(1, (double)BytesDone / TotalBytes.Value)
        : 0;

    /// <summary>
    /// The target this download acts as. That is how a download updates the very same
    /// progress map an online player does.
    /// </summary>
    public PlayTarget Target => new(
        Category, TmdbId, Title, Season, Episode, EpisodeName, default, BackdropUrl);

    /// <summary>
    /// With category c, Key(c, 42, 1, 2) gives "{c.Wire()}:42:s1e2", while Key(c, 42, null, 2) or
    /// Key(c, 42, 1, null) gives "{c.Wire()}:42". That second form is the same string TitleKey
    /// returns.
    /// </summary>
    public static string Key(MediaCategory category, int tmdbId, int? season, int? episode) =>
        season is { } s && episode is { } e
            ? $"{category.Wire()}:{tmdbId}:s{s}e{e}"
            : $"{category.Wire()}:{tmdbId}";

    /// <summary>
    /// Queued is both the first member, so it is the enum's zero value, and the initial value of
    /// State, so new items start there unless told otherwise.
    /// </summary>
    public enum States
    {
        /// <summary>Waiting for the worker.</summary>
        Queued,

        /// <summary>Running the prepare.</summary>
        Preparing,

        /// <summary>
        /// The pull.
        /// </summary>
        Downloading,

        /// <summary>
        /// Stopped, keeping what landed.
        /// </summary>
        Paused,

        /// <summary>Gave up. Retryable.</summary>
        Failed,

        /// <summary>Finished; the file is complete.</summary>
        Done,
    }
}

/// <summary>
/// One title's metadata, seasons included. The tracked titles index carries this
/// verbatim, so an offline start plays from it alone.
/// </summary>
/// <remarks>
/// A record over the two live response types.
/// </remarks>
public sealed record TitleSnapshot(
    MediaDetail Detail,
    Dictionary<string, SeasonDetail> Seasons);

/// <summary>The manifest root, with its version.</summary>
public sealed record DownloadIndex(
    int Version,
    List<DownloadItem> Items,
    Dictionary<string, TitleSnapshot> Titles);
