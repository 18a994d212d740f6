/*
 * The backend's wire enums. Each member carries the string the server speaks, the same one its
 * Wire() table in WireValues.cs gives, so Transport.Json reads and writes them as those strings.
 */
using System.Text.Json.Serialization;

namespace Gardanor.Api;

/// <summary>
/// JsonStringEnumMemberName only takes effect when these types go through System.Text.Json's string
/// enum converter. Without that converter the member's number is written instead, so each enum's
/// wire form depends on the converter staying in place.
/// </summary>
public enum AdultSceneKind
{
    [JsonStringEnumMemberName("scene")] Scene,
    [JsonStringEnumMemberName("movie")] Movie,
}

/// <summary>
/// Same two strings and the same member order as AdultSceneKind, so Scene is 0 and Movie is 1 in
/// both. A plain cast between the two types maps correctly only while both keep this order.
/// </summary>
public enum AdultSceneDetailKind
{
    [JsonStringEnumMemberName("scene")] Scene,
    [JsonStringEnumMemberName("movie")] Movie,
}

/// <summary>
/// A non-required enum property that the JSON leaves out keeps its default, which is the first
/// member. So an absent status reads as Fetch rather than failing to deserialize.
/// </summary>
public enum AdultSourcesStatus
{
    [JsonStringEnumMemberName("fetch")] Fetch,
    [JsonStringEnumMemberName("done")] Done,
    [JsonStringEnumMemberName("no_source")] NoSource,
    [JsonStringEnumMemberName("source_failed")] SourceFailed,
}

/// <summary>
/// The attribute text, not the member name, is what a read matches: "truehd" maps to Truehd. A
/// codec string not listed here makes deserialization throw a JsonException.
/// </summary>
public enum AudioCodec
{
    [JsonStringEnumMemberName("aac")] Aac,
    [JsonStringEnumMemberName("opus")] Opus,
    [JsonStringEnumMemberName("flac")] Flac,
    [JsonStringEnumMemberName("mp3")] Mp3,
    [JsonStringEnumMemberName("ac3")] Ac3,
    [JsonStringEnumMemberName("eac3")] Eac3,
    [JsonStringEnumMemberName("dts")] Dts,
    [JsonStringEnumMemberName("truehd")] Truehd,
}

public enum BrowseLength
{
    [JsonStringEnumMemberName("short")] Short,
    [JsonStringEnumMemberName("medium")] Medium,
    [JsonStringEnumMemberName("long")] Long,
}

public enum BrowseSort
{
    [JsonStringEnumMemberName("popular")] Popular,
    [JsonStringEnumMemberName("newest")] Newest,
    [JsonStringEnumMemberName("rating")] Rating,
}

/// <summary>
/// Same four strings as HomeFilter. MediaCategory has the same three kinds without "all".
/// </summary>
public enum BrowseType
{
    [JsonStringEnumMemberName("all")] All,
    [JsonStringEnumMemberName("movies")] Movies,
    [JsonStringEnumMemberName("shows")] Shows,
    [JsonStringEnumMemberName("animes")] Animes,
}

public enum ClientPlatform
{
    [JsonStringEnumMemberName("macos")] Macos,
    [JsonStringEnumMemberName("windows")] Windows,
    [JsonStringEnumMemberName("android")] Android,
    [JsonStringEnumMemberName("ios")] Ios,
}

/// <summary>
/// "debrid-sync" uses a hyphen, not an underscore as in ContinueItemState or ErrorCode. A string
/// built from the member name would therefore not match the wire value.
/// </summary>
public enum CollectionItemOrigin
{
    [JsonStringEnumMemberName("manual")] Manual,
    [JsonStringEnumMemberName("debrid-sync")] DebridSync,
}

public enum ContinueItemState
{
    [JsonStringEnumMemberName("in_progress")] InProgress,
    [JsonStringEnumMemberName("next_episode")] NextEpisode,
}

public enum DebridAccountOrigin
{
    [JsonStringEnumMemberName("linked")] Linked,
    [JsonStringEnumMemberName("provisioned")] Provisioned,
}

public enum DebridService
{
    [JsonStringEnumMemberName("realdebrid")] Realdebrid,
    [JsonStringEnumMemberName("premiumize")] Premiumize,
    [JsonStringEnumMemberName("torbox")] Torbox,
    [JsonStringEnumMemberName("alldebrid")] Alldebrid,
    [JsonStringEnumMemberName("debridlink")] Debridlink,
}

/// <summary>
/// Only these two states read. Any other status string fails to deserialize rather than falling
/// back to Pending.
/// </summary>
public enum DeviceAuthPollStatus
{
    [JsonStringEnumMemberName("pending")] Pending,
    [JsonStringEnumMemberName("linked")] Linked,
}

/// <summary>
/// The members and their strings are both upper case, as HTTP method names are written, and the
/// attribute text is what is sent.
/// </summary>
public enum DeviceRequestMethod
{
    [JsonStringEnumMemberName("GET")] GET,
    [JsonStringEnumMemberName("POST")] POST,
    [JsonStringEnumMemberName("PUT")] PUT,
    [JsonStringEnumMemberName("DELETE")] DELETE,
}

public enum DeviceTokenKind
{
    [JsonStringEnumMemberName("oauth")] Oauth,
    [JsonStringEnumMemberName("permanent")] Permanent,
}

/// <summary>
/// These strings hold a space and a plus sign, which no identifier can. DVHDR and HDR10Plus exist
/// only as names, and the attribute carries the text that goes on the wire.
/// </summary>
public enum DynamicRange
{
    [JsonStringEnumMemberName("DV HDR")] DVHDR,
    [JsonStringEnumMemberName("DV")] DV,
    [JsonStringEnumMemberName("HDR10+")] HDR10Plus,
    [JsonStringEnumMemberName("HDR")] HDR,
}

/// <summary>
/// An error code string with no member here cannot be read into this type, so each code the client
/// must recognise needs its own member.
/// </summary>
public enum ErrorCode
{
    [JsonStringEnumMemberName("bad_request")] BadRequest,
    [JsonStringEnumMemberName("unauthorized")] Unauthorized,
    [JsonStringEnumMemberName("not_found")] NotFound,
    [JsonStringEnumMemberName("conflict")] Conflict,
    [JsonStringEnumMemberName("debrid_not_linked")] DebridNotLinked,
    [JsonStringEnumMemberName("debrid_relink")] DebridRelink,
    [JsonStringEnumMemberName("not_ready")] NotReady,
    [JsonStringEnumMemberName("upstream_error")] UpstreamError,
    [JsonStringEnumMemberName("internal")] Internal,
}

public enum FavoriteItemStatus
{
    [JsonStringEnumMemberName("ready")] Ready,
    [JsonStringEnumMemberName("upcoming")] Upcoming,
    [JsonStringEnumMemberName("done")] Done,
}

/// <summary>
/// "next" and "next_episode" are separate members. NextEpisode also appears in ContinueItemState,
/// but each enum reads only its own list.
/// </summary>
public enum FavoriteItemReason
{
    [JsonStringEnumMemberName("continue")] Continue,
    [JsonStringEnumMemberName("start")] Start,
    [JsonStringEnumMemberName("next")] Next,
    [JsonStringEnumMemberName("new_episode")] NewEpisode,
    [JsonStringEnumMemberName("new_season")] NewSeason,
    [JsonStringEnumMemberName("next_episode")] NextEpisode,
    [JsonStringEnumMemberName("returning")] Returning,
    [JsonStringEnumMemberName("release")] Release,
    [JsonStringEnumMemberName("finished")] Finished,
    [JsonStringEnumMemberName("watched")] Watched,
}

/// <summary>
/// Eighteen members, each written as its lowercase name in one word, "scifi" included.
/// </summary>
public enum Genre
{
    [JsonStringEnumMemberName("action")] Action,
    [JsonStringEnumMemberName("adventure")] Adventure,
    [JsonStringEnumMemberName("animation")] Animation,
    [JsonStringEnumMemberName("comedy")] Comedy,
    [JsonStringEnumMemberName("crime")] Crime,
    [JsonStringEnumMemberName("documentary")] Documentary,
    [JsonStringEnumMemberName("drama")] Drama,
    [JsonStringEnumMemberName("family")] Family,
    [JsonStringEnumMemberName("fantasy")] Fantasy,
    [JsonStringEnumMemberName("history")] History,
    [JsonStringEnumMemberName("horror")] Horror,
    [JsonStringEnumMemberName("music")] Music,
    [JsonStringEnumMemberName("mystery")] Mystery,
    [JsonStringEnumMemberName("romance")] Romance,
    [JsonStringEnumMemberName("scifi")] Scifi,
    [JsonStringEnumMemberName("thriller")] Thriller,
    [JsonStringEnumMemberName("war")] War,
    [JsonStringEnumMemberName("western")] Western,
}

public enum HomeFilter
{
    [JsonStringEnumMemberName("all")] All,
    [JsonStringEnumMemberName("movies")] Movies,
    [JsonStringEnumMemberName("shows")] Shows,
    [JsonStringEnumMemberName("animes")] Animes,
}

/// <summary>
/// LivePlaylistSource.Kind is a plain string, not this type, so the two agree only while the same
/// strings are written by hand.
/// </summary>
public enum LivePlaylistKind
{
    [JsonStringEnumMemberName("m3u")] M3u,
    [JsonStringEnumMemberName("xtream")] Xtream,
    [JsonStringEnumMemberName("file")] File,
}

public enum LocalMatchBy
{
    [JsonStringEnumMemberName("name")] Name,
    [JsonStringEnumMemberName("ai")] Ai,
    [JsonStringEnumMemberName("user")] User,
}

public enum MediaCategory
{
    [JsonStringEnumMemberName("movies")] Movies,
    [JsonStringEnumMemberName("shows")] Shows,
    [JsonStringEnumMemberName("animes")] Animes,
}

public enum NasBrand
{
    [JsonStringEnumMemberName("synology")] Synology,
    [JsonStringEnumMemberName("qnap")] Qnap,
    [JsonStringEnumMemberName("webdav")] Webdav,
}

public enum NasDownloadStatus
{
    [JsonStringEnumMemberName("pending")] Pending,
    [JsonStringEnumMemberName("done")] Done,
    [JsonStringEnumMemberName("failed")] Failed,
}

public enum PlaybackStatus
{
    [JsonStringEnumMemberName("queued")] Queued,
    [JsonStringEnumMemberName("processing")] Processing,
    [JsonStringEnumMemberName("ready")] Ready,
    [JsonStringEnumMemberName("failed")] Failed,
}

/// <summary>
/// Identifiers cannot begin with a digit, so the resolutions that start with a number take an R
/// prefix while SD keeps its name. The attribute restores "4K" and "1080p".
/// </summary>
public enum Resolution
{
    [JsonStringEnumMemberName("4K")] R4K,
    [JsonStringEnumMemberName("1080p")] R1080p,
    [JsonStringEnumMemberName("720p")] R720p,
    [JsonStringEnumMemberName("SD")] SD,
}

/// <summary>
/// "WEB-DL" has a hyphen that the member WEBDL cannot. "WEBRip" and "BluRay" are written exactly as
/// their members, mixed case included.
/// </summary>
public enum SourceClass
{
    [JsonStringEnumMemberName("REMUX")] REMUX,
    [JsonStringEnumMemberName("BluRay")] BluRay,
    [JsonStringEnumMemberName("WEB-DL")] WEBDL,
    [JsonStringEnumMemberName("WEBRip")] WEBRip,
    [JsonStringEnumMemberName("HDTV")] HDTV,
}

/// <summary>
/// Same strings and order as DeviceTokenKind, in a separate type. A value moves between the two
/// only by an explicit mapping or cast.
/// </summary>
public enum SourceFeedTargetTokenKind
{
    [JsonStringEnumMemberName("oauth")] Oauth,
    [JsonStringEnumMemberName("permanent")] Permanent,
}

public enum TonightItemFrom
{
    [JsonStringEnumMemberName("watch_later")] WatchLater,
    [JsonStringEnumMemberName("favorites")] Favorites,
}

/// <summary>
/// "new_episode" and "new_season" are spelt as in FavoriteItemReason but are separate values of
/// this type.
/// </summary>
public enum TonightItemChip
{
    [JsonStringEnumMemberName("next_up")] NextUp,
    [JsonStringEnumMemberName("in_queue")] InQueue,
    [JsonStringEnumMemberName("new_episode")] NewEpisode,
    [JsonStringEnumMemberName("new_season")] NewSeason,
    [JsonStringEnumMemberName("start")] Start,
}

/// <summary>
/// Upper-case strings here, lower case in AudioCodec. In each type the attribute text is what goes
/// on the wire.
/// </summary>
public enum VideoCodec
{
    [JsonStringEnumMemberName("HEVC")] HEVC,
    [JsonStringEnumMemberName("AVC")] AVC,
    [JsonStringEnumMemberName("AV1")] AV1,
}
