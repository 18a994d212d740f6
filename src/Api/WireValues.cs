/*
 * Each supported enum gets its own Wire extension overload, so a call such as
 * BrowseSort.Newest.Wire() picks its table by the argument's static type and returns "newest".
 * Every overload is a single switch expression that maps named members to fixed strings and sends
 * anything else to a discard arm that throws ArgumentOutOfRangeException with the parameter name
 * "value". No state is kept and nothing depends on call order, so the overloads can be called in
 * any sequence from any thread. The mapping goes one way only: nothing here turns a server string
 * back into an enum.
 */
using System;
using System.Text.Json;

namespace Gardanor.Api;

/// <summary>
/// Because every switch ends in a discard arm, the compiler does not warn about a missing case, so
/// a member added to one of these enums still compiles and throws only when it is converted; each
/// new member needs its own arm here. The discard must stay the last arm, since C# rejects arms
/// placed after one that already matches everything.
/// </summary>
public static class WireValues
{
    /// <summary>
    /// An enum variable can hold any value of its underlying integer type, so a cast such as
    /// (AdultSceneKind)7 reaches the discard arm and throws rather than producing an empty or
    /// made-up code.
    /// </summary>
    public static string Wire(this AdultSceneKind value) => value switch
    {
        AdultSceneKind.Scene => "scene",
        AdultSceneKind.Movie => "movie",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Produces the same two strings as the AdultSceneKind overload, but the enums are distinct
    /// types, so each needs its own table and they must be kept in step by hand.
    /// </summary>
    public static string Wire(this AdultSceneDetailKind value) => value switch
    {
        AdultSceneDetailKind.Scene => "scene",
        AdultSceneDetailKind.Movie => "movie",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Multi-word members become lower snake_case, so SourceFailed becomes "source_failed" and
    /// NoSource becomes "no_source".
    /// </summary>
    public static string Wire(this AdultSourcesStatus value) => value switch
    {
        AdultSourcesStatus.Fetch => "fetch",
        AdultSourcesStatus.Done => "done",
        AdultSourcesStatus.NoSource => "no_source",
        AdultSourcesStatus.SourceFailed => "source_failed",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// The codes join letters and digits with no separators, for example Eac3 becomes "eac3" and
    /// Truehd becomes "truehd".
    /// </summary>
    public static string Wire(this AudioCodec value) => value switch
    {
        AudioCodec.Aac => "aac",
        AudioCodec.Opus => "opus",
        AudioCodec.Flac => "flac",
        AudioCodec.Mp3 => "mp3",
        AudioCodec.Ac3 => "ac3",
        AudioCodec.Eac3 => "eac3",
        AudioCodec.Dts => "dts",
        AudioCodec.Truehd => "truehd",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this BrowseLength value) => value switch
    {
        BrowseLength.Short => "short",
        BrowseLength.Medium => "medium",
        BrowseLength.Long => "long",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this BrowseSort value) => value switch
    {
        BrowseSort.Popular => "popular",
        BrowseSort.Newest => "newest",
        BrowseSort.Rating => "rating",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Yields the same four strings as HomeFilter, so a change to one table usually has to be
    /// mirrored in the other.
    /// </summary>
    public static string Wire(this BrowseType value) => value switch
    {
        BrowseType.All => "all",
        BrowseType.Movies => "movies",
        BrowseType.Shows => "shows",
        BrowseType.Animes => "animes",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this ClientPlatform value) => value switch
    {
        ClientPlatform.Macos => "macos",
        ClientPlatform.Windows => "windows",
        ClientPlatform.Android => "android",
        ClientPlatform.Ios => "ios",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// This is the only table that uses a hyphen: DebridSync becomes "debrid-sync", not
    /// "debrid_sync" as the snake_case pattern elsewhere would suggest.
    /// </summary>
    public static string Wire(this CollectionItemOrigin value) => value switch
    {
        CollectionItemOrigin.Manual => "manual",
        CollectionItemOrigin.DebridSync => "debrid-sync",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// InProgress becomes "in_progress". The code "next_episode" also appears under
    /// FavoriteItemReason, but the two enums are converted independently.
    /// </summary>
    public static string Wire(this ContinueItemState value) => value switch
    {
        ContinueItemState.InProgress => "in_progress",
        ContinueItemState.NextEpisode => "next_episode",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this DebridAccountOrigin value) => value switch
    {
        DebridAccountOrigin.Linked => "linked",
        DebridAccountOrigin.Provisioned => "provisioned",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this DebridService value) => value switch
    {
        DebridService.Realdebrid => "realdebrid",
        DebridService.Premiumize => "premiumize",
        DebridService.Torbox => "torbox",
        DebridService.Alldebrid => "alldebrid",
        DebridService.Debridlink => "debridlink",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this DeviceAuthPollStatus value) => value switch
    {
        DeviceAuthPollStatus.Pending => "pending",
        DeviceAuthPollStatus.Linked => "linked",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Unlike the lowercase tables, these codes keep the upper-case HTTP method names exactly as
    /// the member names spell them.
    /// </summary>
    public static string Wire(this DeviceRequestMethod value) => value switch
    {
        DeviceRequestMethod.GET => "GET",
        DeviceRequestMethod.POST => "POST",
        DeviceRequestMethod.PUT => "PUT",
        DeviceRequestMethod.DELETE => "DELETE",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Same codes as SourceFeedTargetTokenKind. Both tables must change together if the server
    /// renames a token kind.
    /// </summary>
    public static string Wire(this DeviceTokenKind value) => value switch
    {
        DeviceTokenKind.Oauth => "oauth",
        DeviceTokenKind.Permanent => "permanent",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// These codes contain a space ("DV HDR") and a plus sign ("HDR10+"). If one is placed in a URL
    /// query without encoding, the plus is read as a space. The DVHDR arm is a separate member, not
    /// a combination of the DV and HDR arms.
    /// </summary>
    public static string Wire(this DynamicRange value) => value switch
    {
        DynamicRange.DVHDR => "DV HDR",
        DynamicRange.DV => "DV",
        DynamicRange.HDR10Plus => "HDR10+",
        DynamicRange.HDR => "HDR",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Converts error kinds to their codes in the outgoing direction only. It cannot be used to
    /// recognise a code received from the server.
    /// </summary>
    public static string Wire(this ErrorCode value) => value switch
    {
        ErrorCode.BadRequest => "bad_request",
        ErrorCode.Unauthorized => "unauthorized",
        ErrorCode.NotFound => "not_found",
        ErrorCode.Conflict => "conflict",
        ErrorCode.DebridNotLinked => "debrid_not_linked",
        ErrorCode.DebridRelink => "debrid_relink",
        ErrorCode.NotReady => "not_ready",
        ErrorCode.UpstreamError => "upstream_error",
        ErrorCode.Internal => "internal",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this FavoriteItemStatus value) => value switch
    {
        FavoriteItemStatus.Ready => "ready",
        FavoriteItemStatus.Upcoming => "upcoming",
        FavoriteItemStatus.Done => "done",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Next and NextEpisode are separate members with separate codes, "next" and "next_episode".
    /// Merging or swapping them would change which reason the server receives.
    /// </summary>
    public static string Wire(this FavoriteItemReason value) => value switch
    {
        FavoriteItemReason.Continue => "continue",
        FavoriteItemReason.Start => "start",
        FavoriteItemReason.Next => "next",
        FavoriteItemReason.NewEpisode => "new_episode",
        FavoriteItemReason.NewSeason => "new_season",
        FavoriteItemReason.NextEpisode => "next_episode",
        FavoriteItemReason.Returning => "returning",
        FavoriteItemReason.Release => "release",
        FavoriteItemReason.Finished => "finished",
        FavoriteItemReason.Watched => "watched",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Scifi becomes "scifi" without a hyphen. An out-of-range value such as (Genre)99 throws
    /// instead of falling back to some default genre.
    /// </summary>
    public static string Wire(this Genre value) => value switch
    {
        Genre.Action => "action",
        Genre.Adventure => "adventure",
        Genre.Animation => "animation",
        Genre.Comedy => "comedy",
        Genre.Crime => "crime",
        Genre.Documentary => "documentary",
        Genre.Drama => "drama",
        Genre.Family => "family",
        Genre.Fantasy => "fantasy",
        Genre.History => "history",
        Genre.Horror => "horror",
        Genre.Music => "music",
        Genre.Mystery => "mystery",
        Genre.Romance => "romance",
        Genre.Scifi => "scifi",
        Genre.Thriller => "thriller",
        Genre.War => "war",
        Genre.Western => "western",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this HomeFilter value) => value switch
    {
        HomeFilter.All => "all",
        HomeFilter.Movies => "movies",
        HomeFilter.Shows => "shows",
        HomeFilter.Animes => "animes",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this LivePlaylistKind value) => value switch
    {
        LivePlaylistKind.M3u => "m3u",
        LivePlaylistKind.Xtream => "xtream",
        LivePlaylistKind.File => "file",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this LocalMatchBy value) => value switch
    {
        LocalMatchBy.Name => "name",
        LocalMatchBy.Ai => "ai",
        LocalMatchBy.User => "user",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Covers only the three concrete categories. Unlike BrowseType and HomeFilter, this table has
    /// no "all" code, so no member here can stand for every category.
    /// </summary>
    public static string Wire(this MediaCategory value) => value switch
    {
        MediaCategory.Movies => "movies",
        MediaCategory.Shows => "shows",
        MediaCategory.Animes => "animes",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this NasBrand value) => value switch
    {
        NasBrand.Synology => "synology",
        NasBrand.Qnap => "qnap",
        NasBrand.Webdav => "webdav",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this NasDownloadStatus value) => value switch
    {
        NasDownloadStatus.Pending => "pending",
        NasDownloadStatus.Done => "done",
        NasDownloadStatus.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this PlaybackStatus value) => value switch
    {
        PlaybackStatus.Queued => "queued",
        PlaybackStatus.Processing => "processing",
        PlaybackStatus.Ready => "ready",
        PlaybackStatus.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// The members carry an R prefix because a C# identifier cannot start with a digit, yet the
    /// codes keep the leading digits and upper-case letters, for example R4K becomes "4K". SD has
    /// no prefix and becomes "SD".
    /// </summary>
    public static string Wire(this Resolution value) => value switch
    {
        Resolution.R4K => "4K",
        Resolution.R1080p => "1080p",
        Resolution.R720p => "720p",
        Resolution.SD => "SD",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// The codes keep mixed case and punctuation, so WEBDL becomes "WEB-DL" while WEBRip keeps its
    /// spelling unchanged. This table cannot be replaced by lower-casing the member names.
    /// </summary>
    public static string Wire(this SourceClass value) => value switch
    {
        SourceClass.REMUX => "REMUX",
        SourceClass.BluRay => "BluRay",
        SourceClass.WEBDL => "WEB-DL",
        SourceClass.WEBRip => "WEBRip",
        SourceClass.HDTV => "HDTV",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    public static string Wire(this SourceFeedTargetTokenKind value) => value switch
    {
        SourceFeedTargetTokenKind.Oauth => "oauth",
        SourceFeedTargetTokenKind.Permanent => "permanent",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// WatchLater becomes "watch_later", following the snake_case pattern.
    /// </summary>
    public static string Wire(this TonightItemFrom value) => value switch
    {
        TonightItemFrom.WatchLater => "watch_later",
        TonightItemFrom.Favorites => "favorites",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// NextUp and InQueue become "next_up" and "in_queue". NewEpisode and NewSeason share their
    /// codes with FavoriteItemReason, but each enum has its own table.
    /// </summary>
    public static string Wire(this TonightItemChip value) => value switch
    {
        TonightItemChip.NextUp => "next_up",
        TonightItemChip.InQueue => "in_queue",
        TonightItemChip.NewEpisode => "new_episode",
        TonightItemChip.NewSeason => "new_season",
        TonightItemChip.Start => "start",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Expired is a state the DeviceAuthPollStatus table has no equivalent for, so the two sign-in
    /// poll enums are not interchangeable.
    /// </summary>
    public static string Wire(this TvSignInPollStatus value) => value switch
    {
        TvSignInPollStatus.Pending => "pending",
        TvSignInPollStatus.Approved => "approved",
        TvSignInPollStatus.Expired => "expired",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// The codec codes are upper case, matching the member names.
    /// </summary>
    public static string Wire(this VideoCodec value) => value switch
    {
        VideoCodec.HEVC => "HEVC",
        VideoCodec.AVC => "AVC",
        VideoCodec.AV1 => "AV1",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Each kind becomes its lower-case name, for example Episode becomes "episode". As in every
    /// overload, an undefined numeric value throws instead of returning a code.
    /// </summary>
    public static string Wire(this WatchLaterItemKind value) => value switch
    {
        WatchLaterItemKind.Title => "title",
        WatchLaterItemKind.Season => "season",
        WatchLaterItemKind.Episode => "episode",
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };
}
