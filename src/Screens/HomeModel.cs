/*
 * Runs the home screen's data: the shelves for the current filter, the continue-watching list, and
 * optimistic hiding of continue items. Each shelves fetch takes a number from a shared counter,
 * and its result or failure is applied only if no newer fetch has started since. Hidden items are
 * recorded as keys in a set that filters the list the server returned, so a hide that fails or is
 * undone brings the item back in its original position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;

namespace Gardanor.Screens;

/// Home's view model: the HomeShelves fetch honours a filter, "Continue watching"
/// is loaded from the server, and removals are optimistic (hide the row now, ask the
/// server to hide it, bring the row back if that fails).
public sealed partial class HomeModel : ObservableObject
{
    private GardanorApi api;

    /// The shelf filter; changing it re-fetches the shelves.
    [ObservableProperty]
    private HomeFilter filter;

    /// The fetched shelves. Null until the first fetch succeeds.
    [ObservableProperty]
    private HomeShelves shelves;

    /// <summary>
    /// Set to true only when a fetch fails and no shelves have ever loaded.
    /// </summary>
    [ObservableProperty]
    private bool shelvesFailed;

    /// Continue-watching items, in the order the server returned them.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContinueItems))]
    private IReadOnlyList<ContinueItem> continuing;

    /// <summary>
    /// Keys from Key for hidden items, kept for the model's lifetime; a second hide of the same
    /// item adds nothing new.
    /// </summary>
    private readonly HashSet<string> removed;
    /// <summary>
    /// Increases with every shelves fetch; a fetch whose number is no longer the latest discards
    /// its outcome.
    /// </summary>
    private int shelvesRequest;

    public HomeModel(GardanorApi api)
    {
        this.api = api;
        continuing = System.Array.Empty<ContinueItem>();
        removed = new HashSet<string>();
    }

    /// Continuing minus the items this session removed (filtered *after* load so a
    /// rollback restores the original order).
    public IReadOnlyList<ContinueItem> ContinueItems => Continuing
        .Where(item => !removed.Contains(Key(item))).ToList();

    public static string Key(ContinueItem item)
    {
        // Combining the category with the id keeps items from different categories that share a
        // TmdbId distinct.
        return $"{WireValues.Wire(item.Category)}:{item.TmdbId}";
    }

    partial void OnFilterChanged(HomeFilter value)
    {
        // Fire and forget; the request counter inside LoadShelvesAsync drops
        // superseded settles.
        LoadShelvesAsync();
    }

    public async Task LoadAsync()
    {
        // Both loads run concurrently and both catch ApiException themselves, so one failing does
        // not stop the other.
        await Task.WhenAll(LoadShelvesAsync(), LoadContinuingAsync());
    }

    /// Fetches the shelves for the current filter; only the latest request's result
    /// is applied.
    public async Task LoadShelvesAsync()
    {
        // If fetch 1 is still running when fetch 2 starts, the counter is 2, so fetch 1's later
        // reply fails the check and is dropped.
        int request = ++shelvesRequest;
        try
        {
            HomeShelves result = await api.GetHomeShelves(Filter);
            if (request != shelvesRequest)
            {
                return;
            }

            Shelves = result;
            ShelvesFailed = false;
        }
        catch (ApiException)
        {
            // A failure from a superseded fetch must not flag an error over a newer result.
            if (request != shelvesRequest)
            {
                return;
            }

            // Keep previously loaded shelves visible.
            ShelvesFailed = Shelves is null;
        }
    }

    /// A failure leaves the continue-watching list as it was.
    public async Task LoadContinuingAsync()
    {
        try
        {
            Continuing = await api.GetContinueWatching();
        }
        catch (ApiException)
        {
            // The shelves load on their own.
        }
    }

    /// Hides the item (optimistically). onFailure runs after the item is back, to
    /// surface the error. The returned action undoes the hide: it shows the item
    /// again and, once the hide request has finished, asks the server to show it.
    public System.Action Remove(ContinueItem item, System.Action onFailure)
    {
        string key = Key(item);
        removed.Add(key);
        // ContinueItems is computed on each read, so changes to the set need a manual
        // notification.
        OnPropertyChanged(nameof(ContinueItems));
        // The request starts without being awaited, and its task is kept so an undo can wait for
        // it.
        Task hiding = HideRemoteAsync();
        return () =>
        {
            removed.Remove(key);
            OnPropertyChanged(nameof(ContinueItems));
            ShowRemoteAsync();

            async Task ShowRemoteAsync()
            {
                // Waiting for the hide request ensures the show request cannot reach the server
                // before it.
                await hiding;
                try
                {
                    await api.ShowContinueItem(item.Category, item.TmdbId);
                }
                catch (ApiException)
                {
                    // A failed undo is not reported.
                }
            }
        };

        async Task HideRemoteAsync()
        {
            try
            {
                await api.HideContinueItem(
                    new HideContinueItemBody { Category = item.Category, TmdbId = item.TmdbId });
            }
            catch (ApiException)
            {
                // If undo already ran, the key is already gone and this removal changes nothing.
                removed.Remove(key);
                OnPropertyChanged(nameof(ContinueItems));
                onFailure();
            }
        }
    }
}
