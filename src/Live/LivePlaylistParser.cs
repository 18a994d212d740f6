/*
 * Turns what an IPTV account serves into playlist entries and programmes. It builds portal API,
 * guide and stream URLs from an XtreamLogin, reads the portal's account, category, stream and
 * short-EPG JSON, and parses M3U text and XMLTV timestamps. Both the portal path and the M3U path
 * end in PlaylistEntry records whose Id comes from ChannelId: portal entries are keyed on their
 * stream id, M3U entries on name plus URL. GuideKey, NormalizeChannelName and HttpUrl are the
 * shared normalisers that GuideMatcher and the parsers use to compare ids, names and URLs. No
 * state is kept between calls, so the methods can be called in any order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace Gardanor.Live;

/// <summary>
/// Understands what comes out of an IPTV account: M3U playlists, Xtream Codes
/// JSON and XMLTV guides. All pure logic so the parsers can be tested without
/// a window, a network or a clock.
///
/// The channel id is what the rest of the app keys on - a FNV-1a hash of the
/// provider's own key, rendered in radix 36, so reimporting the same account
/// gives the same ids.
/// </summary>
public static partial class LivePlaylistParser
{
    /// <summary>A channel id: 32 bits of FNV-1a in lower-case radix 36.</summary>
    public static string ChannelId(string key)
    {
        // Starts from the 32-bit FNV-1a offset basis. Each UTF-16 unit is XORed in and then
        // multiplied by the FNV prime, so the result depends on every character and on their
        // order.
        uint hash = 2166136261;
        foreach (var ch in key)
        {
            // Hash the UTF-16 code unit.
            hash ^= ch;
            // The multiply wraps modulo 2^32 by design; unchecked keeps a checked build from
            // throwing on the overflow.
            unchecked { hash *= 16777619; }
        }
        // The digit loop below writes nothing for zero, so zero needs its own single digit.
        if (hash == 0) return "0";
        var s = new StringBuilder();
        // Peels base-36 digits off the low end and inserts each one at the front, so the most
        // significant digit ends up first. For example, a hash of 71 gives 71 % 36 = 35 ('z'),
        // then 1 ('1'), which yields "1z".
        for (var n = hash; n > 0; n /= 36)
        {
            s.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(n % 36)]);
        }
        return s.ToString();
    }

    // -- Xtream Codes ----------------------------------------------------------

    private static string TrimSlashes(string server) => server.TrimEnd('/');

    /// <summary>
    /// Used for credentials, the action and extra values, so reserved characters such as &amp; or /
    /// in a password cannot split the query or the path.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    /// <summary>The API URL for an action, with <paramref name="extra"/> appended in a stable order.</summary>
    public static string XtreamUrl(
        XtreamLogin login,
        string? action = null,
        IReadOnlyDictionary<string, string>? extra = null
    )
    {
        // Username and password always come first, then the action if there is one, then the
        // extras.
        var query = new List<string>
        {
            $"username={Escape(login.Username)}",
            $"password={Escape(login.Password)}",
        };
        if (action is not null) query.Add($"action={Escape(action)}");
        // Ordinal sorting makes the URL identical for equal inputs, whatever order the dictionary
        // enumerates in. For example, stream_id and limit always come out as limit=…&stream_id=….
        foreach (var (name, value) in (extra ?? new Dictionary<string, string>())
            .OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            query.Add($"{name}={Escape(value)}");
        }
        return $"{TrimSlashes(login.Server)}/player_api.php?{string.Join('&', query)}";
    }

    /// <summary>The whole-account XMLTV guide on the same portal.</summary>
    public static string XtreamGuideUrl(XtreamLogin login) =>
        $"{TrimSlashes(login.Server)}/xmltv.php?username={Escape(login.Username)}"
        + $"&password={Escape(login.Password)}";

    /// <summary>One channel's HLS stream, the form every portal accepts.</summary>
    public static string XtreamStreamUrl(XtreamLogin login, string streamId)
    {
        // The credentials are path segments here rather than query values. A username of "a b"
        // becomes "a%20b".
        return $"{TrimSlashes(login.Server)}/live/{Escape(login.Username)}"
            + $"/{Escape(login.Password)}/{streamId}.m3u8";
    }

    /// <summary>
    /// Whether the account is good, and when it runs out. Portals vary, so
    /// this is lenient: it only fails when they say so.
    /// </summary>
    public static (bool Accepted, DateTimeOffset? Expiry)? XtreamAccount(JsonElement info)
    {
        // Null means no verdict. It is returned when the answer is not an object, when user_info
        // is missing or not an object, or when auth is anything but 1. A string "1" also counts,
        // because Number parses strings.
        if (info.ValueKind != JsonValueKind.Object)
            return null;
        if (!info.TryGetProperty("user_info", out var user) || user.ValueKind != JsonValueKind.Object)
            return null;
        if (Number(user, "auth") != 1)
            return null;
        // Lower-cased, so "Active" and "ACTIVE" both pass the check below.
        var status = user.TryGetProperty("status", out var status0)
            && status0.ValueKind == JsonValueKind.String
                ? status0.GetString()!.ToLowerInvariant()
                : null;
        // A missing or empty status is accepted. Any other status, such as "expired", gives
        // Accepted false, but the expiry is still returned.
        var accepted = status is null || status is "" or "active";
        // A missing, unparsable, zero or negative exp_date means no expiry. A positive value is
        // read as Unix seconds, and the cast drops any fraction.
        var exp = Number(user, "exp_date") ?? 0;
        return (accepted, exp > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)exp) : null);
    }

    /// <summary>All the account's live channels, in the portal's order.</summary>
    public static List<PlaylistEntry> XtreamEntries(
        XtreamLogin login,
        JsonElement categories,
        JsonElement streams
    )
    {
        // Maps category id to trimmed name, and a repeated id keeps the last name. Categories with
        // no id or no string name are skipped, so their streams end up with no group.
        var groups = new Dictionary<string, string>();
        if (categories.ValueKind == JsonValueKind.Array)
        {
            foreach (var category in categories.EnumerateArray())
            {
                var id = Text(category, "category_id");
                if (id is null) continue;
                if (category.TryGetProperty("category_name", out var name)
                    && name.ValueKind == JsonValueKind.String)
                {
                    groups[id] = name.GetString()!.Trim();
                }
            }
        }

        var result = new List<PlaylistEntry>();
        // When streams is not an array the result is empty, whatever the categories held.
        if (streams.ValueKind != JsonValueKind.Array) return result;
        foreach (var stream in streams.EnumerateArray())
        {
            // Text accepts the id as a JSON string or a number, so 42 and "42" give the same key
            // and therefore the same channel id.
            var id = Text(stream, "stream_id");
            if (id is null) continue;
            // Only a positive num becomes the channel number; the cast truncates, so 3.7 becomes
            // 3.
            int? number = Number(stream, "num") is { } n && n > 0 ? (int)n : null;
            var name = (Text(stream, "name") ?? "").Trim();
            var guideId = (Text(stream, "epg_channel_id") ?? "").Trim();
            // Hashing "x" plus the stream id alone keeps the id stable on reimport even if the
            // portal renames the channel or changes its category.
            result.Add(new PlaylistEntry(
                Id: ChannelId("x" + id),
                Name: name.Length == 0 ? "Channel" : name,
                Group: Text(stream, "category_id") is { } category
                   && groups.TryGetValue(category, out var group) ? group : null,
                Number: number,
                Logo: HttpUrl(Text(stream, "stream_icon")),
                StreamUrl: XtreamStreamUrl(login, id),
                GuideId: guideId.Length == 0 ? null : guideId,
                XtreamId: id
            ));
        }
        return result;
    }

    /// <summary>Group names in first-seen order.</summary>
    public static List<string> Groups(IEnumerable<PlaylistEntry> entries)
    {
        // HashSet.Add returns false for a repeat, so only the first entry with each group passes;
        // entries without a group are skipped. The comparison is case-sensitive, so "News" and
        // "news" are two groups.
        var seen = new HashSet<string>();
        return entries
            .Where(e => e.Group is not null && seen.Add(e.Group))
            .Select(e => e.Group!)
            .ToList();
    }

    /// <summary>Xtream's short-EPG answer, with the base64 fields decoded.</summary>
    public static List<LiveProgramme> ShortGuide(JsonElement answer)
    {
        var result = new List<LiveProgramme>();
        // Any unexpected shape gives an empty list rather than an exception.
        if (answer.ValueKind != JsonValueKind.Object
            || !answer.TryGetProperty("epg_listings", out var listings)
            || listings.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (var listing in listings.EnumerateArray())
        {
            // A listing is dropped when either timestamp is missing or unparsable, or when stop is
            // not after start.
            if (Number(listing, "start_timestamp") is not { } start
                || Number(listing, "stop_timestamp") is not { } stop
                || stop <= start)
            {
                continue;
            }
            // Titles are decoded from base64 as UTF-8, and text that is not valid base64 is kept
            // as it is. A listing whose title is still blank after trimming is skipped.
            var title = FromBase64(Text(listing, "title") ?? "").Trim();
            if (title.Length == 0) continue;
            var description = FromBase64(Text(listing, "description") ?? "").Trim();
            result.Add(new LiveProgramme(
                DateTimeOffset.FromUnixTimeSeconds((long)start),
                DateTimeOffset.FromUnixTimeSeconds((long)stop),
                title,
                description.Length == 0 ? null : description
            ));
        }
        return result;
    }

    // -- Playlist parsing ------------------------------------------------------

    [GeneratedRegex(@"([\w-]+)=""([^""]*)""")]
    private static partial Regex Attribute();

    private static Dictionary<string, string> Attributes(string line)
    {
        var result = new Dictionary<string, string>();
        // Each name="value" pair is read; for example tvg-id="bbc1.uk" group-title="News" gives
        // tvg-id→bbc1.uk and group-title→News. Names are lower-cased so TVG-ID also matches, and a
        // repeated name keeps the last value.
        foreach (Match m in Attribute().Matches(line))
        {
            result[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value.Trim();
        }
        return result;
    }

    /// <summary>A whole M3U file, parsed strictly enough for the providers that exist.</summary>
    public static ParsedPlaylist ParseM3u(string text)
    {
        var entries = new List<PlaylistEntry>();
        // Counts how many times each name-plus-URL key has been seen, so that repeats get distinct
        // ids.
        var seen = new Dictionary<string, int>();
        (Dictionary<string, string> Attrs, string Name)? pending = null;
        // Set by an #EXTGRP line and used only when the pending #EXTINF has no group-title.
        string? pendingGroup = null;
        // Once set, later #EXTM3U lines fall through and are never read again, so only the first
        // header supplies the guide.
        string? guide = null;

        // Trim also strips '\r', so files with CRLF line endings parse the same as files with LF.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (guide is null && line.StartsWith("#EXTM3U", StringComparison.Ordinal))
            {
                var attrs = Attributes(line);
                // url-tvg wins over x-tvg-url, and of a comma-separated list only the first URL is
                // kept. A value that is not http(s) is later rejected by HttpUrl.
                guide = ((attrs.GetValueOrDefault("url-tvg")
                    ?? attrs.GetValueOrDefault("x-tvg-url")
                    ?? "").Split(',').FirstOrDefault() ?? "").Trim();
                continue;
            }
            // An #EXTINF is held until the next URL line. A second #EXTINF before a URL replaces
            // it, and each #EXTINF clears any earlier #EXTGRP.
            if (line.StartsWith("#EXTINF", StringComparison.Ordinal))
            {
                // For #EXTINF:-1 tvg-name="A, B",News 24 the comma inside the quotes is skipped,
                // so the title is "News 24". With no such comma the title is empty.
                var comma = CommaAfterAttributes(line);
                var name = comma >= line.Length ? "" : line[(comma + 1)..].Trim();
                pending = (Attributes(line[..comma]), name);
                pendingGroup = null;
            }
            else if (line.StartsWith("#EXTGRP:", StringComparison.Ordinal))
            {
                var group = line[8..].Trim();
                // A blank #EXTGRP counts as no group.
                pendingGroup = group.Length == 0 ? null : group;
            }
            else if (line.Length > 0 && !line.StartsWith('#'))
            {
                // URL lines with no pending #EXTINF are ignored.
                if (pending is null) continue;
                var (attrs, title) = pending.Value;
                // The title wins, then tvg-name, then "Channel".
                var name = title.Length > 0 ? title : attrs.GetValueOrDefault("tvg-name") ?? "Channel";
                // Collisions qualify with the occurrence number so a repeated
                // key never drops a channel.
                var baseKey = $"{name}\n{line}";
                // When the same name and URL appear twice, the first is hashed on the plain key
                // and the second on the key plus "\n1", so both survive with distinct ids. Ids
                // therefore depend on the order in the file.
                var count = seen.GetValueOrDefault(baseKey);
                seen[baseKey] = count + 1;
                entries.Add(new PlaylistEntry(
                    Id: ChannelId(count > 0 ? $"{baseKey}\n{count}" : baseKey),
                    Name: name,
                    Group: (attrs.GetValueOrDefault("group-title") is { Length: > 0 } g ? g : null)
                       ?? pendingGroup,
                    Number: int.TryParse(
                        attrs.GetValueOrDefault("tvg-chno") ?? attrs.GetValueOrDefault("channel-number"),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var number
                    ) ? number : null,
                    Logo: HttpUrl(attrs.GetValueOrDefault("tvg-logo")),
                    StreamUrl: line,
                    GuideId: attrs.GetValueOrDefault("tvg-id") is { Length: > 0 } id ? id : null
                ));
                // Clearing pending makes one #EXTINF produce at most one entry; URL lines after it
                // are skipped until the next #EXTINF.
                pending = null;
            }
        }

        // The guide is null when there was no header or when its URL is not http(s).
        return new ParsedPlaylist(entries, HttpUrl(guide));
    }

    // The comma ending an #EXTINF attribute section - one inside quoted
    // attribute values doesn't count.
    private static int CommaAfterAttributes(string line)
    {
        // The flag flips at every double quote, so commas between a pair of quotes never end the
        // attributes.
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ',' && !quoted) return i;
        }
        // With no such comma the whole line is taken as attributes and the name is empty.
        return line.Length;
    }

    /// <summary>The account behind a get.php URL, if this is one.</summary>
    public static XtreamLogin? XtreamFromUrl(string text)
    {
        // Relative or host-less text is not treated as a portal address.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return null;
        // The path is lower-cased so GET.PHP also matches. Both the playlist endpoint and the API
        // endpoint identify a portal.
        var path = uri.AbsolutePath.ToLowerInvariant();
        if (!path.EndsWith("/get.php", StringComparison.Ordinal)
            && !path.EndsWith("/player_api.php", StringComparison.Ordinal))
        {
            return null;
        }
        // ParseQueryString URL-decodes the values, so %40 in a password arrives as '@'.
        var query = HttpUtility.ParseQueryString(uri.Query);
        var username = query["username"];
        var password = query["password"];
        if (username is not { Length: > 0 } || password is not { Length: > 0 })
            return null;
        // Only a non-default port is kept. Path, query and user info are dropped, leaving the base
        // that XtreamUrl and the other builders append to.
        var port = uri.IsDefaultPort ? "" : $":{uri.Port}";
        return new XtreamLogin($"{uri.Scheme}://{uri.Host}{port}", username, password);
    }

    /// <summary>An XMLTV timestamp: <c>20240101123000 +0200</c>; seconds optional.</summary>
    public static DateTimeOffset? XmltvTime(string value)
    {
        var text = value.Trim();
        // Reads a fixed-width run of ASCII digits. It gives null when the text is too short or any
        // character is not a digit.
        int? Num(int from, int count)
        {
            if (from + count > text.Length) return null;
            var v = 0;
            for (var i = from; i < from + count; i++)
            {
                if (text[i] is < '0' or > '9') return null;
                v = v * 10 + (text[i] - '0');
            }
            return v;
        }
        // YYYYMMDDhhmm is required; seconds are optional and default to zero.
        if (Num(0, 4) is not { } year || Num(4, 2) is not { } month || Num(6, 2) is not { } day
            || Num(8, 2) is not { } hour || Num(10, 2) is not { } minute)
        {
            return null;
        }
        var second = Num(12, 2);
        DateTimeOffset utc;
        // Impossible values such as month 13 or hour 25 make the constructor throw, which is
        // turned into null.
        try
        {
            utc = new DateTimeOffset(year, month, day, hour, minute, second ?? 0,
                TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
        // The offset is looked for after the last field read, past any spaces.
        var rest = text[(second is null ? 12 : 14)..].TrimStart(' ');
        // Example: "20240101123000 +0200" is built as 12:30 with offset zero, then the offset of
        // +120 minutes is subtracted, giving 10:30 UTC.
        if (rest.Length >= 5 && (rest[0] == '+' || rest[0] == '-')
            && rest[1..5].All(char.IsAsciiDigit))
        {
            var sign = rest[0] == '-' ? -1 : 1;
            var offset = sign * (int.Parse(rest[1..3], CultureInfo.InvariantCulture) * 60
                + int.Parse(rest[3..5], CultureInfo.InvariantCulture));
            return utc.AddMinutes(-offset);
        }
        // A missing or malformed offset leaves the time as UTC.
        return utc;
    }

    // -- Guide matching --------------------------------------------------------

    /// <summary>A guide id in lower case without any '@' suffix, for comparison across sources.</summary>
    public static string GuideKey(string id)
    {
        // Example: "BBC1.uk@SD" becomes "bbc1.uk". Only the text after the last '@' is dropped.
        var lower = id.ToLowerInvariant();
        var at = lower.LastIndexOf('@');
        return at < 0 ? lower : lower[..at];
    }

    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"\b(hd|fhd|uhd|4k|sd|hevc|h265|\d{3,4}p)\b")]
    private static partial Regex QualityTag();

    /// <summary>A name reduced to its letters and digits, tags and bracketed suffixes gone.</summary>
    public static string NormalizeChannelName(string name)
    {
        // Lower-casing first lets the lower-case tag pattern catch "HD" too. Example: "BBC One HD
        // (UK)" becomes "bbc one hd ", then "bbc one  ", then "bbcone".
        var stripped = Bracketed().Replace(name.ToLowerInvariant(), "");
        stripped = QualityTag().Replace(stripped, "");
        return new string(stripped.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// A logo or guide URL only when it's something an image or HTTP source
    /// will actually load - portals send lots of rubbish.
    /// </summary>
    public static string? HttpUrl(string? value)
    {
        if (value is null) return null;
        // The scheme check ignores case; anything else, including a value with leading whitespace,
        // gives null.
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? value
            : null;
    }

    private static double? Number(JsonElement element, string name)
    {
        // Portals send numbers either as JSON numbers or as strings; both are accepted, and any
        // other kind gives null.
        if (!element.TryGetProperty(name, out var value)) return null;
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // Parsed with the invariant culture, so "1.5" reads the same on every system
                // locale.
                return double.TryParse(
                    value.GetString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed
                ) ? parsed : null;
            case JsonValueKind.Number:
                return value.GetDouble();
            default:
                return null;
        }
    }

    private static string? Text(JsonElement element, string name)
    {
        // A number is returned as its raw JSON text, so that ids given as numbers compare equal to
        // ids given as strings.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    private static string FromBase64(string text)
    {
        try
        {
            // The base64 decoding is attempted first.
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
        catch (FormatException)
        {
            // Text that is not base64 is returned unchanged, so plain-text fields still come
            // through.
            return text;
        }
    }
}
