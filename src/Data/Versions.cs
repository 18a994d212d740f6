/*
 * Turns a StreamSource's recorded quality, size, seeders and cache state into the strings and
 * chips that the version list shows. Most of the lines gather optional parts and pass them to
 * Format.Dots. The estimate from Eta feeds both WhyLine and Availability. PlayService picks a
 * service from an order that the caller supplies, and CacheChips reuses that choice to sort and
 * mark the chips. MatchOf and BestLabel compare a flagged file with the title's TitlePick by info
 * hash.
 */
using System.Globalization;
using System.Linq;
using Gardanor.Api;

namespace Gardanor.Data;

/// <summary>
/// Labels for a title's stream versions - the file label first,
/// with resolution, HDR, audio, size riding next to it.
/// </summary>
public static class Versions
{
    /// <summary>The service's display name.</summary>
    public static string ServiceName(DebridService service) => service switch
    {
        DebridService.Realdebrid => "Real-Debrid",
        DebridService.Premiumize => "Premiumize",
        DebridService.Torbox => "TorBox",
        DebridService.Alldebrid => "AllDebrid",
        _ => "Debrid-Link",
    };

    /// <summary>The two-letter chip.</summary>
    public static string ShortName(DebridService service) => service switch
    {
        DebridService.Realdebrid => "RD",
        DebridService.Premiumize => "PM",
        DebridService.Torbox => "TB",
        DebridService.Alldebrid => "AD",
        _ => "DL",
    };

    /// <summary>
    /// Dolby Vision alone is shortened to DV; every other range, DV HDR included, keeps its wire
    /// form.
    /// </summary>
    private static string? ShortHdr(StreamSource source) => source.Hdr switch
    {
        null => null,
        DynamicRange.DV => "DV",
        DynamicRange range => range.Wire(),
    };

    /// <summary>
    /// Sizes use binary units, so 4,831,838,208 bytes shows "4.5 GB". Anything under 1,073,741,824
    /// bytes is rounded to whole MB, so 524,288,000 bytes shows "500 MB". A null, zero or negative
    /// size gives null.
    /// </summary>
    public static string? Size(long? bytes) =>
        bytes is null or <= 0 ? null
        : bytes.Value / 1073741824.0 >= 1
            ? (bytes.Value / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
            : Math.Round(bytes.Value / 1048576.0).ToString(CultureInfo.InvariantCulture) + " MB";

    /// <summary>"1080p HDR10 · 4.5 GB" - resolution and HDR, then the size.</summary>
    public static string? Label(StreamSource source) =>
        Format.Dots(string.Join(" ", new[] { source.Resolution?.Wire(), ShortHdr(source) }.Where(part => part != null)), Size(source.SizeBytes));

    /// <summary>"1080p · HDR10 · HEVC AAC" - the file's recorded quality for the expanded row.</summary>
    public static string? SpecLine(StreamSource source) =>
        Format.Dots(source.Resolution?.Wire(), source.Hdr?.Wire(), source.Audio);

    /// <summary>"Remux · AVC · edge VIP" - what the file is plus its closing groups.</summary>
    public static string? DetailLine(StreamSource source) =>
        Format.Dots(source.SourceClass?.Wire(), source.Codec?.Wire(), source.Group, source.Provider);

    /// <summary>
    /// Carried means the file is flagged as a pick but its info hash differs from the title's
    /// stored pick. When there is no stored pick, a flagged file counts as the pick itself.
    /// </summary>
    public enum PickMatch { None, Pick, Carried }

    /// <summary>Whether this file is the title's pick, or only matches it.</summary>
    public static PickMatch MatchOf(StreamSource source, TitlePick? pick) =>
        !source.IsPick ? PickMatch.None
        : pick is null || pick.InfoHash == source.InfoHash ? PickMatch.Pick
        : PickMatch.Carried;

    public static string BestLabel(StreamSource source, TitlePick? pick) => MatchOf(source, pick) switch
    {
        PickMatch.Pick => "Your pick",
        PickMatch.Carried => "Matches your pick",
        _ => "Best match",
    };

    /// <summary>
    /// The service the remote would play this file through - the first in order that has it cached,
    /// else the first one configured.
    /// </summary>
    public static DebridService? PlayService(StreamSource source, IReadOnlyList<DebridService> order)
    {
        foreach (var service in order)
        {
            if (source.CachedOn.Contains(service)) return service;
        }
        // Reached when no listed service has the file cached: the first configured service is
        // returned anyway, and the result is null only when the order is empty.
        return order.Count > 0 ? order[0] : null;
    }

    /// <summary>The services a file is cached on, the one it would play through first.</summary>
    public static IReadOnlyList<(DebridService Service, bool MarkedHot)> CacheChips(StreamSource source, IReadOnlyList<DebridService> order)
    {
        var via = PlayService(source, order);
        // The play service sorts first with key -1, the rest sort by their place in order, and
        // services missing from order get 99 and trail in their cached order. With order [PM, RD]
        // and a file cached on RD, TB and AD, the chips are RD, TB, AD, and only RD is marked.
        // When PlayService fell back to an uncached service, no chip is marked.
        return source.CachedOn
            .OrderBy(service => service == via ? -1 : order.ToList().IndexOf(service) is var i && i >= 0 ? i : 99)
            .Select(service => (service, service == via))
            .ToList();
    }

    /// <summary>The reasons a file is the one Gardanor would choose.</summary>
    public static string? WhyLine(StreamSource source)
    {
        var parts = new List<string>();
        parts.Add(source.IsInstant ? "Plays instantly" : Eta(source) is { } eta ? $"Downloads first, {eta}" : "Downloads first");
        if (source.Hdr is DynamicRange.DV or DynamicRange.DVHDR) parts.Add("Dolby Vision");
        else if (source.Hdr != null) parts.Add(source.Hdr.Value.Wire());
        if (source.Audio is "Atmos" or "TrueHD" or "DTS-HD") parts.Add(source.Audio!);
        if (source.InSizeBand && source.Resolution is { } resolution) parts.Add($"sensible size for {resolution.Wire()}");
        if (source.Group is { } group) parts.Add(group);
        return string.Join(" · ", parts);
    }

    /// <summary>An honest guide, bounded by the peer count.</summary>
    public static string? Eta(StreamSource source)
    {
        if (source.IsInstant || source.SizeBytes is not > 0) return null;
        var peers = source.Seeders ?? 0;
        if (peers == 0) return "slow";
        // Speed is guessed as 2 MB/s plus 0.25 per seeder, capped at 40 from 152 seeders up. With
        // 37 seeders that gives 11.25, so a 4.5 GB file (4,608 MB) takes about 410 seconds and
        // shows "~7 min". The result is never below one minute.
        var mbPerSec = Math.Min(40.0, 2 + peers * 0.25);
        var minutes = Math.Max(1, (int)Math.Round((source.SizeBytes.Value / 1048576.0) / mbPerSec / 60));
        return $"~{minutes} min";
    }

    /// <summary>The availability line under the file name - "Instant · RD", "~9 min · 37 seeds".</summary>
    public static string? Availability(StreamSource source)
    {
        if (source.IsInstant) return Format.Dots("Instant", source.Provider);
        return Format.Dots(Eta(source), source.Seeders is { } seeds ? $"{seeds} seeds" : null, source.Provider);
    }
}
