/*
 * Holds the signed-in user's favourites and watch-later queue as last fetched from the server, and
 * answers whether a title is marked before the server has confirmed a change. Each write first
 * records the expected answer in a keyed override map or edits the local copy, raises a change
 * notification so bound controls read again, and only then sends the request. A successful write
 * is followed by a fetch, which replaces the library and empties the map. Fetches are numbered so
 * only the newest one is applied. Failures drop the override or reload, a toast reports them, and
 * most changes offer an Undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;

namespace Gardanor.Data;

/// <summary>
/// The signed-in user's library — Favorites and Watch later — with the optimistic
/// overrides each of them needs: a tap moves its mark now and settles with the server
/// later; a failed write clears the override and says so.
/// </summary>
public sealed partial class LibraryModel(GardanorApi api, ToastCenter toasts) : ObservableObject
{
    private readonly GardanorApi api = api;
    private readonly ToastCenter toasts = toasts;

    [ObservableProperty]
    private Library? library;

    /// <summary>A write in flight described as the value it lands on — the tapped heart
    /// and the row it added are their answer while the request settles; the fetch that
    /// follows clears this, and so does a failed write.</summary>
    private readonly Dictionary<string, bool> overrides = [];

    /// <summary>Bumped per read; the slowest request must never overwrite a fresher one.</summary>
    private int generation;

    public int Unseen => Library?.Unseen ?? 0;

    /// <summary>
    /// Unseen is read from Library, so every new Library value must also announce Unseen.
    /// </summary>
    partial void OnLibraryChanged(Library? value) => OnPropertyChanged(nameof(Unseen));

    public async Task RefreshAsync()
    {
        // Each call takes a new number. If calls 3 and 4 overlap and 3 returns last, 3 sees
        // generation 4 and discards its response.
        int mine = ++this.generation;
        try
        {
            var library = await api.GetLibrary();
            if (mine != this.generation)
            {
                return;
            }
            // From here on, the fetched copy is the only answer for every key.
            overrides.Clear();
            Library = library;
        }
        catch (ApiException)
        {
            // Keep what is on screen rather than blanking it.
        }
    }

    /// <summary>
    /// The prefixes keep a favourite and a watch-later entry for the same title apart. Watch-later
    /// keys also carry season and episode, so each episode has its own mark.
    /// </summary>
    private static string FavoriteKey(MediaCategory category, int tmdbId) => $"fav:{category}:{tmdbId}";
    private static string LaterKey(LaterTarget target) => $"later:{target.Category}:{target.TmdbId}:{target.Season}:{target.Episode}";

    /// <summary>
    /// A pending override wins over the library. With no library loaded, the answer is false.
    /// </summary>
    public bool IsFavorite(MediaCategory category, int tmdbId) =>
        overrides.TryGetValue(FavoriteKey(category, tmdbId), out bool value)
            ? value
            : Library?.Favorites.Any(f => f.Category == category && f.TmdbId == tmdbId) == true;

    private WatchLaterItem? LaterItem(LaterTarget target) =>
        Library?.WatchLater.FirstOrDefault(i => i.Category == target.Category && i.TmdbId == target.TmdbId
            && i.Season == target.Season && i.Episode == target.Episode);

    public bool IsInWatchLater(LaterTarget target) =>
        overrides.TryGetValue(LaterKey(target), out bool value) ? value : LaterItem(target) != null;

    /// <summary>
    /// Null drops the override so the library answers again. Library itself is unchanged, so
    /// raising its notification is what makes bindings ask IsFavorite and IsInWatchLater again.
    /// </summary>
    private void Override(string key, bool? value)
    {
        if (value is { } set)
        {
            overrides[key] = set;
        }
        else
        {
            overrides.Remove(key);
        }
        OnPropertyChanged(nameof(Library));
    }

    /// <summary>
    /// The request runs first, then a refresh that clears the override on success. Only
    /// ApiException is caught. On it, this key's override is dropped and the failure text is shown.
    /// </summary>
    private async void Settle(string key, string failure, Func<Task> request)
    {
        try
        {
            await request();
            await RefreshAsync();
        }
        catch (ApiException)
        {
            Override(key, null);
            toasts.Show(failure);
        }
    }

    public void ToggleFavorite(MediaCategory category, int tmdbId)
    {
        string key = FavoriteKey(category, tmdbId);
        // The direction comes from the shown state, including any pending override. A second tap
        // before settling therefore reverses the first, which is also how Undo works.
        bool adding = !IsFavorite(category, tmdbId);
        Override(key, adding);
        Settle(key, "Could not update Favorites",
            () => adding ? api.AddFavorite(new AddFavoriteBody { Category = category, TmdbId = tmdbId })
                         : api.RemoveFavorite(category, tmdbId));
        toasts.Show(adding ? "Added to Favorites" : "Removed from Favorites", "Undo",
            () => ToggleFavorite(category, tmdbId), duration: 6);
    }

    public void ToggleWatchLater(LaterTarget target, string? name = null)
    {
        string key = LaterKey(target);
        if (!IsInWatchLater(target))
        {
            // A newly saved item goes to the end, so where this tap left the row is
            // computable straight away — the toast says so rather than only after the
            // reload confirms it.
            Override(key, true);
            // This is computed before the request changes anything. For example, with 4 rows saved
            // the new row is 5th.
            int place = (Library?.WatchLater.Count ?? 0) + 1;
            Settle(key, "Could not save it", () => api.AddToWatchLater(new AddToWatchLaterBody
            {
                Category = target.Category,
                TmdbId = target.TmdbId,
                Season = target.Season,
                Episode = target.Episode,
            }));
            toasts.Show(name is null ? $"Saved to Watch later · {Ordinal(place)} in line" : $"{name} saved to Watch later",
                "Undo", () => ToggleWatchLater(target), duration: 6);
            return;
        }

        // The tap's own row is removed directly; when the local copy has none to tap,
        // reload and remove the match found there.
        if (LaterItem(target) is { } mine)
        {
            Remove(mine);
        }
        else
        {
            Override(key, false);
            // The task is discarded. RemoveMatching refreshes and, if the fetched copy now has a
            // matching row, removes it by id.
            _ = RemoveMatching(target);
        }
    }

    private async Task RemoveMatching(LaterTarget target)
    {
        await RefreshAsync();
        if (LaterItem(target) is { } item)
        {
            Remove(item);
        }
    }

    public void Remove(WatchLaterItem item)
    {
        // The order is captured before the row is dropped, so Undo knows which ids were ahead of
        // it. An id that is not found gives index 0, and Undo then sends no ids ahead of the new
        // one.
        var order = Library?.WatchLater.Select(i => i.Id).ToList() ?? [];
        int index = order.IndexOf(item.Id) is >= 0 and var found ? found : 0;
        var target = new LaterTarget(item.Category, item.TmdbId, item.Season, item.Episode);
        string key = LaterKey(target);

        // The row leaves at once, the way the hearts move: the library controls do not
        // touch the per-title map, so without this the tapped control would say one
        // thing and its own row still the opposite beside it until the first turn.
        if (Library is { } now)
        {
            // The record copy with a filtered list replaces Library, which raises its change
            // notification.
            Library = now with { WatchLater = now.WatchLater.Where(i => i.Id != item.Id).ToList() };
        }
        Override(key, false);

        // The request starts at once and the task is kept so Restore can await it. On ApiException
        // the toast shows and a refresh brings the row back from the server.
        Task request = RemoveAtServer();

        async Task RemoveAtServer()
        {
            try
            {
                await api.RemoveFromWatchLater(item.Id);
            }
            catch (ApiException)
            {
                toasts.Show("Could not remove it");
                await RefreshAsync();
            }
        }

        // Undo waits for the remove to land, adds the row again and sends the ids that
        // were ahead of it (`index` is its place in the order the user was looking at)
        // followed by the new one, so it goes back where it was.
        toasts.Show("Removed from Watch later", "Undo", () => _ = Restore(), duration: 6);

        async Task Restore()
        {
            Override(key, true);

            try
            {
                // Waiting for the remove keeps the re-add from racing it. An ApiException from the
                // remove is caught inside that task, so this await does not throw it.
                await request;

                string id = (await api.AddToWatchLater(new AddToWatchLaterBody
                {
                    Category = item.Category,
                    TmdbId = item.TmdbId,
                    Season = item.Season,
                    Episode = item.Episode,
                })).Id;

                // For example, with order [a, b, c] and b removed, index is 1. b is re-added under
                // a new id x and [a, x] is sent.
                var ids = order.Take(index).Where(p => p != item.Id).ToList();
                ids.Add(id);
                await api.ReorderWatchLater(new ReorderWatchLaterBody { Ids = ids });
                await RefreshAsync();
            }
            catch (ApiException)
            {
                // The row is not shown as saved on the strength of a failed undo: the server says.
                Override(key, null);
                toasts.Show("Could not bring it back");
                await RefreshAsync();
            }
        }
    }

    /// <summary>Drag-to-reorder: send the full id list exactly as arranged. The local
    /// copy is reshaped to match on the spot — the request settles at the server, and
    /// the fetch that follows replaces it.</summary>
    public async void Reorder(List<string> ids)
    {
        if (Library is { } now)
        {
            // Ids missing from the list sort last through int.MaxValue. OrderBy is stable, so
            // those rows keep their relative order.
            Library = now with
            {
                WatchLater = now.WatchLater.OrderBy(i => ids.IndexOf(i.Id) is >= 0 and var place ? place : int.MaxValue).ToList(),
            };
        }

        try
        {
            await api.ReorderWatchLater(new ReorderWatchLaterBody { Ids = ids });
        }
        catch (ApiException)
        {
            toasts.Show("Could not save the new order");
        }
        // This runs after success or failure, so a failed save returns to the server's order.
        await RefreshAsync();
    }

    /// <summary>Move to the front of the queue, keeping the rest in their order.</summary>
    public void PlayNext(WatchLaterItem item)
    {
        var ids = new List<string> { item.Id };
        // For example, [a, b, c] with c tapped sends [c, a, b].
        ids.AddRange((Library?.WatchLater ?? []).Select(i => i.Id).Where(id => id != item.Id));
        Reorder(ids);
    }

    /// <summary>Move one place up or down within the saved order.</summary>
    public void Move(WatchLaterItem item, int by)
    {
        var ids = Library?.WatchLater.Select(i => i.Id).ToList() ?? [];
        // For example, with three rows and the item at index 2, a move of 1 targets 3, which is
        // outside the list, so nothing is sent.
        int index = ids.IndexOf(item.Id), target = index + by;
        if (index < 0 || target < 0 || target >= ids.Count)
        {
            return;
        }
        (ids[index], ids[target]) = (ids[target], ids[index]);
        Reorder(ids);
    }

    /// <summary>Clears the unseen count and the per-row badges in the local copy at once,
    /// then tells the server; a failure there is ignored.</summary>
    public void MarkSeen()
    {
        var library = Library;
        // With no library or nothing unseen, no request is made.
        if (library is not { Unseen: > 0 })
        {
            return;
        }
        Library = library with { Unseen = 0, Favorites = library.Favorites.Select(f => f with { Unseen = false }).ToList() };
        // ContinueWith observes the task and discards its outcome, so a failure raises nothing.
        _ = api.MarkFavoritesSeen().ContinueWith(_ => { }, TaskScheduler.Default);
    }

    public static string Ordinal(int place)
    {
        // For example, 112 leaves 12, which is in 11–13, so it gives 112th. 22 gives 22nd and 101
        // gives 101st.
        int lastTwo = place % 100;
        string suffix = lastTwo is >= 11 and <= 13
            ? "th"
            : (place % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return $"{place}{suffix}";
    }
}
