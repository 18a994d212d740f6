/*
 * The subtitle and audio side of one playing version, made with its MpvPlayer. LoadAsync asks the
 * API which subtitle add-on serves the title, fetches that add-on's list itself, has the API rank
 * it against the file name and the account's language, and adds the best one in that language to
 * mpv, which is told never to pick a subtitle on its own. The drawer reads the ranked list and the
 * player's tracks here, and selects, turns off and delays through it. LanguageName words a language
 * code for every screen that shows one.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;
using Gardanor.Play;

namespace Gardanor.Player;

/// <summary>The subtitles found online for what plays, and the player's own audio and subtitle tracks.</summary>
public sealed partial class SubtitlesModel : ObservableObject
{
    /// <summary>At most this many entries are read from the add-on, like SourceLookup's streams.</summary>
    private const int MaxSubtitles = 400;

    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(20) };

    private readonly MpvPlayer player;
    private readonly GardanorApi api;
    private readonly string? language;

    /// <summary>The add-on's subtitles as the API ranked them, best first.</summary>
    [ObservableProperty]
    private IReadOnlyList<Subtitle> online = [];

    /// <summary>True while the list is fetched and ranked.</summary>
    [ObservableProperty]
    private bool loading;

    /// <summary>The online subtitle last turned on; null when none is, or an embedded one is.</summary>
    [ObservableProperty]
    private Subtitle? chosen;

    /// <summary>Seconds the subtitles are shifted by; positive shows them later.</summary>
    [ObservableProperty]
    private double delay;

    public SubtitlesModel(MpvPlayer player, GardanorApi api, string? language)
    {
        this.player = player;
        this.api = api;
        this.language = language;
        // The drawer listens here only, so the player's track list is passed on under Tracks.
        player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MpvPlayer.Tracks))
            {
                OnPropertyChanged(nameof(Tracks));
            }
        };
    }

    /// <summary>The audio and subtitle tracks mpv has, online subtitles already added among them.</summary>
    public IReadOnlyList<MpvPlayer.Track> Tracks => player.Tracks;

    /// <summary>
    /// Finds, ranks and turns on the subtitle for this target. Untracked videos (scenes, live
    /// streams, other videos, unmatched files) have no catalogue entry to look subtitles up by.
    /// </summary>
    public async Task LoadAsync(PlayTarget target, string? filename)
    {
        if (target.Untracked)
        {
            return;
        }

        Loading = true;
        try
        {
            var feed = await api.GetSubtitleFeed(target.Category, target.TmdbId, target.Season, target.Episode);
            var found = await FetchAsync(feed.Url);
            if (found.Count == 0)
            {
                return;
            }

            var ranked = await api.RankSubtitles(new RankSubtitlesBody
            {
                Subtitles = found,
                Languages = language is null ? null : [language],
                Filename = filename,
            });
            Online = ranked.Subtitles;
            // mpv never chooses (subs-fallback is off), so the best-ranked one in the account's
            // language is turned on here; with no language set, subtitles stay off.
            if (Online.FirstOrDefault(subtitle => string.Equals(subtitle.Language, language, StringComparison.OrdinalIgnoreCase)) is { } best)
            {
                Choose(best);
            }
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // No subtitles is not a playback failure: the drawer simply lists none.
        }
        finally
        {
            Loading = false;
        }
    }

    /// <summary>The add-on's Stremio-style answer, {subtitles:[{id, url, lang}]}.</summary>
    private static async Task<List<RawSubtitle>> FetchAsync(string url)
    {
        using var response = await Http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var document = await JsonDocument.ParseAsync(stream);
        var found = new List<RawSubtitle>();
        if (document.RootElement.TryGetProperty("subtitles", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray().Take(MaxSubtitles))
            {
                // An entry without a URL can't be shown, so it is not sent for ranking.
                if (item.ValueKind == JsonValueKind.Object && SourceLookup.Str(item, "url", 2000) is { } address)
                {
                    found.Add(new RawSubtitle { Id = SourceLookup.Str(item, "id", 500), Url = address, Lang = SourceLookup.Str(item, "lang", 64) });
                }
            }
        }

        return found;
    }

    /// <summary>Turns an online subtitle on: added to mpv the first time, selected again after.</summary>
    public void Choose(Subtitle subtitle)
    {
        if (player.Tracks.FirstOrDefault(track => track.ExternalUrl == subtitle.Url) is { } added)
        {
            player.SelectSubtitle(added.Id);
        }
        else
        {
            player.AddSubtitle(subtitle.Url, subtitle.Release, subtitle.Language);
        }

        Chosen = subtitle;
    }

    /// <summary>Selects one of the player's tracks: an audio track, or a subtitle track.</summary>
    public void Select(MpvPlayer.Track track)
    {
        if (track.Kind == MpvPlayer.TrackKind.Audio)
        {
            player.SelectAudio(track.Id);
            return;
        }

        player.SelectSubtitle(track.Id);
        Chosen = Online.FirstOrDefault(subtitle => subtitle.Url == track.ExternalUrl);
    }

    /// <summary>No subtitles.</summary>
    public void TurnOff()
    {
        player.SelectSubtitle(null);
        Chosen = null;
    }

    partial void OnDelayChanged(double value) => player.SetSubtitleDelay(value);

    /// <summary>Three-letter codes as mpv reports them (ISO 639-2), mapped to their English names once.</summary>
    private static readonly Lazy<Dictionary<string, string>> ThreeLetterNames = new(() =>
        CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .Where(culture => culture.ThreeLetterISOLanguageName.Length == 3)
            .GroupBy(culture => culture.ThreeLetterISOLanguageName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().EnglishName, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A language code in words: "en" and "eng" both give "English", "und" gives "Unknown", and a
    /// code no culture knows is shown as it is.
    /// </summary>
    public static string LanguageName(string code)
    {
        if (string.IsNullOrEmpty(code) || code == "und")
        {
            return "Unknown";
        }

        if (code.Length == 3 && ThreeLetterNames.Value.TryGetValue(code, out var name))
        {
            return name;
        }

        try
        {
            return CultureInfo.GetCultureInfo(code, predefinedOnly: true).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }
}
