/*
 * Holds the account's adult-content settings and saved scenes as observable state, so bound views
 * update whenever either record is replaced. The saved lists are only fetched while the switch is
 * on. Favourite and watch-later toggles swap in a new Saved record at once and put the earlier one
 * back if the save fails, while progress saves rebuild all three lists from the entry the backend
 * returns. Source lookup is a loop with the backend: each round fetches the add-on addresses it
 * names in parallel, trims their JSON into bounded answers and sends everything gathered so far
 * back.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Gardanor.Api;
using Gardanor.Data;

namespace Gardanor.Adult;

/// Adult content of the account: its settings, the saved scenes (Continue watching, favourites,
/// watch later) and the lookup of playable sources through add-ons.
public sealed partial class AdultModel : ObservableObject
{
    private readonly GardanorApi api;
    private readonly ToastCenter toasts;

    /// <summary>
    /// Stays null until the first successful fetch, and while it is null both Available and On read
    /// false.
    /// </summary>
    [ObservableProperty]
    private AdultSettings? settings;

    /// <summary>
    /// Always replaced as a whole and never changed in place, which is what lets ToggleAsync keep
    /// the earlier record and restore it.
    /// </summary>
    [ObservableProperty]
    private AdultSaved saved;

    /// Past this share of its length a scene counts as finished.
    private const double Finished = 0.9;

    /// How many fetch rounds one source lookup may take.
    private const int MaxRounds = 4;

    /// <summary>
    /// One client shared by every instance; with cookies off, nothing set by one add-on address is
    /// sent to the next.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false })
    {
        // A request that runs past this surfaces as a TaskCanceledException, which FetchAddonAsync
        // turns into a not-ok answer.
        Timeout = TimeSpan.FromSeconds(20),
    };

    public AdultModel(GardanorApi api, ToastCenter toasts)
    {
        this.api = api;
        this.toasts = toasts;
        // Starts with empty lists, so reads never meet null before the first fetch.
        saved = Empty;
    }

    /// <summary>
    /// Builds a fresh record on every read, so no two holders share the same lists.
    /// </summary>
    private static AdultSaved Empty => new()
    {
        ContinueWatching = [],
        Favorites = [],
        WatchLater = [],
    };

    /// Whether adult content is available to the account at all.
    public bool Available => Settings is not null && Settings.Available != false;

    /// Whether adult content is available and switched on.
    public bool On => Available && Settings?.Enabled == true;

    /// <summary>
    /// Available and On are computed, so their change must be raised here or bindings would keep
    /// stale values.
    /// </summary>
    partial void OnSettingsChanged(AdultSettings? value)
    {
        OnPropertyChanged(nameof(Available));
        OnPropertyChanged(nameof(On));
    }

    /// <summary>
    /// Failures are swallowed and the earlier Settings and Saved stay. When the switch is off,
    /// Saved is left as it was, unlike UpdateAsync, which empties it.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            Settings = await api.GetAdultSettings();
            if (Settings.Enabled)
            {
                Saved = await api.GetAdultSaved();
            }
        }
        catch (ApiException)
        {
        }
    }

    /// Turns the adult switch or changes the source, returning whether it held.
    public async Task<bool> UpdateAsync(bool? enabled = null, string? sourceUrl = null, bool removeSource = false)
    {
        try
        {
            // Only the given keys are sent, so the PATCH changes just those fields; for example
            // UpdateAsync(enabled: false) sends only "enabled": false.
            var body = new Dictionary<string, object?>();
            if (enabled is { } value)
            {
                body["enabled"] = value;
            }
            // removeSource wins over sourceUrl and sends an explicit null rather than leaving the
            // key out.
            if (removeSource)
            {
                body["sourceUrl"] = null;
            }
            else if (sourceUrl is not null)
            {
                body["sourceUrl"] = sourceUrl;
            }
            Settings = await Graph.Transport.CallAsync<AdultSettings>("PATCH", "/v1/adult/settings", [], body, CancellationToken.None);
            // The saved lists are refetched or emptied to match the switch in the answer.
            Saved = Settings.Enabled ? await api.GetAdultSaved() : Empty;
            return true;
        }
        catch (ApiException)
        {
            // The message depends only on whether a sourceUrl was passed.
            toasts.Show(sourceUrl is not null ? "That doesn’t look like an add-on link" : "Could not save. Try again.", null, null, 6);
            return false;
        }
    }

    /// <summary>
    /// These lookups scan the current lists by scene id; ResumeAt gives null for a scene that is
    /// not in Continue watching.
    /// </summary>
    public bool IsFavorite(string id) =>
        Saved.Favorites.Any(item => item.Scene.Id == id);

    public bool IsSavedForLater(string id) =>
        Saved.WatchLater.Any(item => item.Scene.Id == id);

    public int? ResumeAt(string id) =>
        Saved.ContinueWatching.FirstOrDefault(item => item.Scene.Id == id)?.PositionSeconds;

    public async Task ToggleAsync(AdultScene scene, bool favorite)
    {
        var before = Saved;
        // The new state is the opposite of current membership. For example, a scene already in
        // watch later but not in favourites, toggled as a favourite, gives on true, Favorite true
        // and WatchLater true.
        var on = favorite ? !IsFavorite(scene.Id) : !IsSavedForLater(scene.Id);
        var entry = new AdultSavedScene
        {
            Scene = scene,
            Favorite = favorite ? on : IsFavorite(scene.Id),
            WatchLater = favorite ? IsSavedForLater(scene.Id) : on,
            PositionSeconds = null,
            DurationSeconds = null,
            WatchedAt = null,
        };
        // The list changes at once and goes back to how it was if the save fails.
        Saved = favorite
            ? before with
            {
                Favorites = on
                    ? new List<AdultSavedScene> { entry }.Concat(before.Favorites).ToList()
                    : before.Favorites.Where(item => item.Scene.Id != scene.Id).ToList(),
            }
            : before with
            {
                WatchLater = on
                    ? new List<AdultSavedScene> { entry }.Concat(before.WatchLater).ToList()
                    : before.WatchLater.Where(item => item.Scene.Id != scene.Id).ToList(),
            };
        // Only the flag that changed is sent, keyed "favorite" or "watchLater"; an added entry
        // goes to the front of its list.
        var body = new Dictionary<string, object?> { ["scene"] = scene, [favorite ? "favorite" : "watchLater"] = on };
        try
        {
            // The answer is not read; the changed list stays as it is on success.
            await Graph.Transport.CallAsync<AdultSavedScene>("PUT", "/v1/adult/saved/" + Uri.EscapeDataString(scene.Id), [], body, CancellationToken.None);
        }
        catch (ApiException)
        {
            Saved = before;
            toasts.Show("Could not save. Try again.", null, null, 6);
        }
    }

    /// Records where playback of a scene stopped and updates the saved lists with the answer.
    public async void SaveProgress(AdultScene scene, double position, double? duration)
    {
        try
        {
            // Position is floored to whole seconds, so 12.9 is sent as 12.
            var body = new Dictionary<string, object?>
            {
                ["scene"] = scene,
                ["positionSeconds"] = (int)Math.Floor(position),
            };
            // A null, zero or negative duration is left out of the body.
            if (duration is > 0)
            {
                body["durationSeconds"] = (int)Math.Floor(duration.Value);
            }
            var entry = await Graph.Transport.CallAsync<AdultSavedScene>("PUT", "/v1/adult/saved/" + Uri.EscapeDataString(scene.Id), [], body, CancellationToken.None);
            // The card is kept while something remains and dropped once the scene was finished.
            var watched = entry.PositionSeconds > 0 &&
                (entry.DurationSeconds is not { } length || entry.PositionSeconds < length * Finished);
            var before = Saved;
            // Continue watching moves the entry to the front in place of any older one. Favourites
            // only swap in the new entry and never add or remove. Watch later never gains an entry
            // and loses this scene when the answer's flag is false.
            Saved = new AdultSaved
            {
                ContinueWatching = watched
                    ? new List<AdultSavedScene> { entry }.Concat(before.ContinueWatching.Where(item => item.Scene.Id != scene.Id)).ToList()
                    : before.ContinueWatching.Where(item => item.Scene.Id != scene.Id).ToList(),
                Favorites = before.Favorites.Select(item => item.Scene.Id == scene.Id ? entry : item).ToList(),
                WatchLater = entry.WatchLater ? before.WatchLater : before.WatchLater.Where(item => item.Scene.Id != scene.Id).ToList(),
            };
        }
        catch (ApiException)
        {
        }
    }

    /// Finds sources for one scene: the backend names add-on addresses to fetch, their answers go
    /// back with the next request, until it answers with something other than a fetch or the
    /// rounds run out.
    public async Task<AdultSources> LoadSourcesAsync(string id)
    {
        // Answers build up across rounds, and every request carries a copy of all of them.
        var fetched = new List<AddonAnswer>();
        for (var round = 0; round < MaxRounds; round++)
        {
            var step = await api.FindAdultSources(new AdultSourcesBody { Fetched = fetched.ToList() }, id);
            if (step.Status != AdultSourcesStatus.Fetch)
            {
                return step;
            }
            // Task.WhenAll keeps the order of step.Fetch, so the answers line up with the
            // addresses that were asked for.
            fetched.AddRange(await Task.WhenAll(step.Fetch.Select(FetchAddonAsync)));
        }
        // After MaxRounds rounds that all asked for fetches, the lookup ends as Done with no
        // sources instead of throwing.
        return new AdultSources { Status = AdultSourcesStatus.Done, Fetch = [], Sources = [] };
    }

    /// Fetches one add-on address and reads streams, metas or a manifest from the answer; a
    /// failed request or an unreadable answer counts as not ok.
    private static async Task<AddonAnswer> FetchAddonAsync(string url)
    {
        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return new AddonAnswer { Url = url, Ok = false };
            }
            // The whole body is read into memory before parsing.
            using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            var root = document.RootElement;
            // A streams array wins over metas, and anything else is read as a manifest. At most
            // 200 items are looked at, and non-objects are dropped after that cut, so fewer may
            // remain.
            if (root.TryGetProperty("streams", out var streams) && streams.ValueKind == JsonValueKind.Array)
            {
                return new AddonAnswer
                {
                    Url = url,
                    Ok = true,
                    Streams = streams.EnumerateArray().Take(200).Where(item => item.ValueKind == JsonValueKind.Object)
                        .Select(Gardanor.Play.SourceLookup.RawStreamOf).ToList(),
                };
            }
            if (root.TryGetProperty("metas", out var metas) && metas.ValueKind == JsonValueKind.Array)
            {
                // At most 100 metas are looked at; Meta drops those without a string id.
                return new AddonAnswer { Url = url, Ok = true, Metas = metas.EnumerateArray().Take(100).SelectMany(Meta).ToList() };
            }
            return new AddonAnswer { Url = url, Ok = true, Manifest = Manifest(root) };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return new AddonAnswer { Url = url, Ok = false };
        }
    }

    /// <summary>
    /// Gives null when the element is not an object, the property is missing or it is not a string;
    /// otherwise the text is cut to max characters.
    /// </summary>
    private static string? Text(JsonElement element, string name, int max) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { } text && text.Length > max ? text[..max] : value.GetString()
            : null;

    /// <summary>
    /// Takes the first max string items, with non-strings skipped before counting, and cuts each
    /// one to 50 characters whatever max is.
    /// </summary>
    private static List<string> Texts(JsonElement element, string name, int max) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Take(max).Select(v => v.GetString()!)
                .Select(t => t.Length > 50 ? t[..50] : t).ToList()
            : [];

    /// <summary>
    /// Yields zero or one item, so SelectMany silently drops metas that have no string id.
    /// </summary>
    private static IEnumerable<AddonMeta> Meta(JsonElement meta)
    {
        var id = Text(meta, "id", 2000);
        if (id is not null)
        {
            yield return new AddonMeta { Id = id, Name = Text(meta, "name", 500), ReleaseInfo = Text(meta, "releaseInfo", 50) };
        }
    }

    /// <summary>
    /// Unlike Text, this does not check that the element is an object. In Manifest, catalog items
    /// reach it only after Text has shown they are objects.
    /// </summary>
    private static IEnumerable<JsonElement> List(JsonElement element, string name, int max) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Take(max).ToList() : [];

    private static AddonManifest Manifest(JsonElement body)
    {
        var resources = new List<JsonElement>();
        foreach (var item in List(body, "resources", 20))
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                // Resource names given as strings are kept, cut to 50 characters; object resources
                // are cut down to name, types and idPrefixes. Both shapes are stored as
                // JsonElement in one list, and entries of any other kind are dropped.
                resources.Add(JsonSerializer.SerializeToElement(item.GetString()!.Length > 50 ? item.GetString()![..50] : item.GetString()));
            }
            else if (Text(item, "name", 50) is { } name)
            {
                resources.Add(JsonSerializer.SerializeToElement(new { name, types = Texts(item, "types", 50), idPrefixes = Texts(item, "idPrefixes", 100) }));
            }
        }
        var catalogs = new List<AddonManifestCatalogItem>();
        foreach (var item in List(body, "catalogs", 300))
        {
            // Catalogs without a string type or id are skipped, and their extras are reduced to
            // names.
            if (Text(item, "type", 50) is not { } type || Text(item, "id", 200) is not { } id)
            {
                continue;
            }
            var extra = List(item, "extra", 20).Select(x => Text(x, "name", 50)).Where(n => n is not null)
                .Select(n => new AddonManifestCatalogItemExtraItem { Name = n! }).ToList();
            catalogs.Add(new AddonManifestCatalogItem { Type = type, Id = id, Extra = extra });
        }
        return new AddonManifest
        {
            Types = Texts(body, "types", 50),
            IdPrefixes = Texts(body, "idPrefixes", 100),
            Resources = resources,
            Catalogs = catalogs,
        };
    }

    /// "2024-09-15T00:05:42.270Z" becomes "Sep 15", with the year when it is not the current one.
    public static string Date(string? iso)
    {
        // Only the first 10 characters are parsed; null or an unparseable start gives an empty
        // string.
        if (iso is null || !DateOnly.TryParseExact(iso[..Math.Min(10, iso.Length)], "yyyy-MM-dd", out var date))
        {
            return "";
        }
        var text = date.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture);
        // The year is compared with the local current year.
        return date.Year == DateTime.Now.Year ? text : $"{text}, {date.Year}";
    }

    /// <summary>
    /// With clock on, 3725 becomes "1:02:05" and 125 becomes "2:05". Otherwise 3725 becomes "1 h 2
    /// min", 7200 becomes "2 h" and 45 becomes "1 min", because anything under an hour shows at
    /// least one minute.
    /// </summary>
    public static string Length(int seconds, bool clock = false)
    {
        var hours = seconds / 3600;
        var minutes = (seconds % 3600) / 60;
        if (clock)
        {
            return hours > 0 ? $"{hours}:{minutes:00}:{seconds % 60:00}" : $"{minutes}:{seconds % 60:00}";
        }
        return hours == 0 ? $"{Math.Max(1, minutes)} min" : minutes <= 0 ? $"{hours} h" : $"{hours} h {minutes} min";
    }
}
