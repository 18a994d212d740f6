/*
 * Collects stream lists for one title. LoadAsync gets the feed list from the API, and
 * LoadFeedsAsync fetches every feed at once; as each one finishes, it has the API re-rank all
 * payloads gathered so far and reports the result through onProgress. When the primary feeds rank
 * to no sources, the fallback feeds go through the same loop. FetchFeedAsync turns any unreachable
 * or unreadable feed into a failed entry, so one bad feed never stops the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Gardanor.Api;

namespace Gardanor.Play;

/// Reads the streams service's configured feeds directly, then asks Gardanor to rank the
/// payloads collected so far each time another feed arrives.
public static partial class SourceLookup
{
    /// <summary>
    /// At most this many streams are read from one feed, and later entries are ignored.
    /// </summary>
    const int MaxStreams = 400;

    static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Done and Total count feeds, not streams.
    /// </summary>
    public sealed record Progress(int Done, int Total, SourceList List);

    public static async Task<SourceList> LoadAsync(
        SourceTarget target, GardanorApi api,
        Action<Progress>? onProgress = null, CancellationToken cancel = default)
    {
        var feeds = await api.GetSourceFeeds(target.Category, target.TmdbId, target.Season, target.Episode, cancel);
        if (feeds.ImdbId is null || feeds.Feeds.Count == 0)
        {
            var empty = new SourceList { ImdbId = feeds.ImdbId, Feeds = new List<SourceFeed>(), Pick = null, Sources = new List<StreamSource>() };
            onProgress?.Invoke(new Progress(0, 0, empty));
            return empty;
        }

        var list = await LoadFeedsAsync(target, api, feeds.ImdbId, feeds.Feeds, onProgress, cancel);
        // Fallback runs only when the primary feeds give zero sources, and progress then restarts.
        // With three primary feeds and two fallbacks, the reports read 1/3, 2/3, 3/3, then 1/2,
        // 2/2.
        return list.Sources.Count == 0 && feeds.Fallback is { Count: > 0 } fallback
            ? await LoadFeedsAsync(target, api, feeds.ImdbId, fallback, onProgress, cancel)
            : list;
    }

    private static async Task<SourceList> LoadFeedsAsync(
        SourceTarget target, GardanorApi api, string imdbId, List<SourceFeedTarget> feeds,
        Action<Progress>? onProgress, CancellationToken cancel)
    {
        var total = feeds.Count;
        var succeeded = new List<RankSourcesBodyFeedItem>();
        var dynamicRanges = DeviceCaps.DynamicRanges();
        SourceList? latest = null;

        // All fetches start together, and the loop takes them in the order they finish, not the
        // order of the list.
        var pending = feeds.Select(feed => FetchFeedAsync(feed, cancel)).ToList();
        while (pending.Count > 0)
        {
            var first = await Task.WhenAny(pending);
            pending.Remove(first);
            // Failed feeds are added too, with Ok false, and only cancellation makes this await
            // throw.
            succeeded.Add(await first);
            // Each call sends every feed collected so far as a fresh list, so each ranking
            // replaces the previous one; three feeds mean three calls with one, two and three
            // items.
            latest = await api.RankSources(new RankSourcesBody
            {
                Category = target.Category, TmdbId = target.TmdbId,
                Season = target.Season, Episode = target.Episode,
                ImdbId = imdbId, DynamicRanges = dynamicRanges,
                Feeds = succeeded.ToList()
            }, cancel);
            onProgress?.Invoke(new Progress(succeeded.Count, total, latest));
        }

        // An empty feed list never enters the loop and yields this empty result.
        return latest ?? new SourceList
        {
            ImdbId = imdbId,
            Feeds = new List<SourceFeed>(),
            Pick = null,
            Sources = new List<StreamSource>()
        };
    }

    /// A feed that could not be reached directly is reported as failed, with no streams.
    private static async Task<RankSourcesBodyFeedItem> FetchFeedAsync(
        SourceFeedTarget feed, CancellationToken cancel)
    {
        try
        {
            using var response = await Http.GetAsync(feed.Url, cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Failed(feed);
            await using var stream = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancel).ConfigureAwait(false);
            var streams = new List<RawStream>();
            // A reply without a streams array still counts as reached, so it gives Ok true with no
            // streams.
            if (document.RootElement.TryGetProperty("streams", out var list) &&
                list.ValueKind == JsonValueKind.Array)
                foreach (var item in list.EnumerateArray().Take(MaxStreams))
                    if (item.ValueKind == JsonValueKind.Object) streams.Add(RawStreamOf(item));
            return new RankSourcesBodyFeedItem { Feed = feed.Feed, Ok = true, Streams = streams };
        }
        catch (Exception) when (!cancel.IsCancellationRequested)
        {
            return Failed(feed);
        }
    }

    private static RankSourcesBodyFeedItem Failed(SourceFeedTarget feed)
        => new() { Feed = feed.Feed, Ok = false, Streams = new List<RawStream>() };

    [GeneratedRegex("[a-fA-F0-9]{40}")]
    private static partial Regex InfoHashPattern();

    internal static RawStream RawStreamOf(JsonElement value)
    {
        string? urlFromHash = null;
        var url = Str(value, "url", 10_000);
        // Url keeps the text from the first 40-character hex run onward, cut to 2000 characters,
        // and a url with no such run leaves Url null.
        if (url is { } && InfoHashPattern().Match(url) is { Success: true } match)
            urlFromHash = Cut(url[match.Index..], 2000);
        // Only a non-negative whole number that fits an int is kept, so -1 or 1.5 gives null.
        int? fileIndex = value.TryGetProperty("fileIdx", out var idx) &&
            idx.ValueKind == JsonValueKind.Number && idx.TryGetInt32(out var index) && index >= 0
            ? index : null;
        RawStreamBehaviorHints? hints = null;
        if (value.TryGetProperty("behaviorHints", out var hintsValue) && hintsValue.ValueKind == JsonValueKind.Object)
            hints = new RawStreamBehaviorHints
            {
                BingeGroup = Str(hintsValue, "bingeGroup", 500),
                Filename = Str(hintsValue, "filename", 500)
            };
        return new RawStream
        {
            Name = Str(value, "name", 500), Title = Str(value, "title", 2000),
            Description = Str(value, "description", 2000),
            InfoHash = Str(value, "infoHash", 64), FileIdx = fileIndex,
            Url = urlFromHash, BehaviorHints = hints
        };
    }

    /// <summary>
    /// For example, a 620-character string with max 500 returns its first 500 characters.
    /// </summary>
    private static string? Cut(string? text, int max)
        => text is null ? null : text.Length > max ? text[..max] : text;

    internal static string? Str(JsonElement element, string name, int max)
    {
        // A missing property and one holding a non-string value, such as a number, both give null.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return Cut(value.GetString(), max);
    }
}
