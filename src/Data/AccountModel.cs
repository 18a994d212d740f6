/*
 * Holds a snapshot of the signed-in user's profile and debrid plans, and derives the app's setup
 * state from it. RefreshAsync rereads the profile, then rereads the plans only when at least one
 * service is linked. Every derived property reads the current Me, so replacing Me is how they
 * change. Preference setters and ReorderAsync replace Me before calling the server. The link,
 * unlink and relink methods keep the in-memory RelinkNeeded set in step and raise NeedsAttention
 * by hand, because that set changes without Me being replaced.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Gardanor.Api;

namespace Gardanor.Data;

// The signed-in user's debrid setup. Account holds the HTTP snapshots (/v1/me, /v1/debrid/plans)
// and derives what the app needs from them.
public sealed partial class AccountModel : ObservableObject
{
    private GardanorApi api;

    // The sources addon URL from the user's preferences — null when none is set.
    public string? SourcesAddonUrl => Me?.Preferences.SourcesAddonUrl;

    /// <summary>
    /// False while Me is still null, so a profile that hasn't loaded yet is never reported as
    /// missing a sources addon.
    /// </summary>
    public bool NeedsSource => Me is not null && SourcesAddonUrl is null;

    // Optimistic: Me shows the new URL at once, and a PATCH that fails puts the previous Me back.
    public async Task SetSourceAsync(string url)
    {
        // When Me is null nothing is shown early, but the PATCH is still sent; on failure,
        // previous is restored.
        var previous = Me;
        if (Me is { } current) Me = current with { Preferences = current.Preferences with { SourcesAddonUrl = url } };
        try { await Graph.Transport.CallAsync<Preferences>("PATCH", "/v1/me/preferences", [], new Dictionary<string, string?> { ["sourcesAddonUrl"] = url }, CancellationToken.None); }
        catch (ApiException) { Me = previous; throw; }
    }

    /// <summary>
    /// Every property named here is derived from Me, so replacing Me raises change events for all
    /// of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServiceOrder), nameof(ActiveService), nameof(NeedsSetup), nameof(MaxResolution), nameof(NeedsAttention), nameof(SourcesAddonUrl), nameof(NeedsSource), nameof(AiMatching))]
    Me? me;

    // Mirrors preferences.aiMatching — null when the user has never chosen.
    public bool? AiMatching => Me?.Preferences.AiMatching;

    public async Task SetAiMatchingAsync(bool on)
    {
        var previous = Me;
        // Only AiMatching changes in the copy; the other preferences are kept as they are.
        if (Me is { } current) Me = current with { Preferences = current.Preferences with { AiMatching = on } };
        try { await api.UpdatePreferences(new UpdatePreferencesBody { AiMatching = on }); }
        catch (ApiException) { Me = previous; throw; }
    }

    [ObservableProperty] IReadOnlyList<DebridPlan> plans;

    public AccountModel(GardanorApi api)
    {
        this.api = api;
        RelinkNeeded = new HashSet<DebridService>();
        // Sets the backing field directly, so the constructor raises no change event.
        plans = [];
    }

    // Services whose stored token has to be linked again; a service leaves the set once it is
    // relinked or unlinked.
    public HashSet<DebridService> RelinkNeeded { get; }

    /// <summary>
    /// Built again from the order of DebridAccounts on every read, so the first account is the top
    /// priority; empty while Me is null.
    /// </summary>
    public IReadOnlyList<DebridService> ServiceOrder => Me?.DebridAccounts.Select(account => account.Service).ToList() ?? [];

    public DebridService? ActiveService => ServiceOrder.Count > 0 ? ServiceOrder[0] : null;

    /// <summary>
    /// Needs a loaded Me, so the setup prompt isn't shown before the first refresh.
    /// </summary>
    public bool NeedsSetup => Me is not null && ServiceOrder.Count == 0;

    // Whether the setup wants anything from the user: no service yet, a relink, or no sources addon.
    public bool NeedsAttention => NeedsSetup || RelinkNeeded.Count > 0 || NeedsSource;

    public async Task RefreshAsync()
    {
        // A failed read leaves the previous Me in place; the plans check below then runs on that
        // older Me.
        try { Me = await api.GetMe(); } catch (ApiException) { }
        if (ServiceOrder.Count > 0) try { Plans = await api.ListDebridPlans(); } catch (ApiException) { }
    }

    /// <summary>
    /// Falls back to R4K when no value is available, including while Me is null.
    /// </summary>
    public Resolution MaxResolution => Me?.Preferences.MaxResolution ?? Resolution.R4K;

    public string? SubtitleLanguage => Me?.Preferences.SubtitleLanguage;
    public string? AudioLanguage => Me?.Preferences.AudioLanguage;

    // Whether the paid service's time is running out — null when nothing wants the user's attention.
    // Ended when no preferred plan is active; Ending only when every active preferred plan ends within
    // 24 hours.
    public abstract record PlanNotice(DebridPlan Plan)
    {
        public sealed record Ended(DebridPlan Plan) : PlanNotice(Plan);
        public sealed record Ending(DebridPlan Plan, int HoursLeft) : PlanNotice(Plan);
    }

    public PlanNotice? Notice
    {
        get
        {
            // Pairs each linked service, in priority order, with its first plan; if any service
            // has no plan, there is no notice.
            var active = ServiceOrder.Select(service => Plans.FirstOrDefault(plan => plan.Service == service)).ToList();
            if (active.Count == 0 || active.Any(plan => plan is null)) return null;
            var plans = active.Cast<DebridPlan>().ToList();
            // Ended reports the plan of the top-priority service.
            if (plans.All(plan => !plan.Active)) return new PlanNotice.Ended(plans[0]);
            // An EndsAt that can't be parsed counts as TimeSpan.MaxValue, so that plan never
            // counts as ending soon.
            var tilEnd = plans.Select(plan => (plan, Left: DateTimeOffset.TryParse(plan.EndsAt, out var endsAt) ? endsAt - DateTimeOffset.Now : TimeSpan.MaxValue)).ToList();
            if (!tilEnd.All(item => !item.plan.Active || item.Left < TimeSpan.FromHours(24))) return null;
            var soonest = tilEnd.Where(item => item.plan.Active).OrderByDescending(item => item.Left).First();
            // Hours are rounded up with a floor of 1. For example, 90 minutes gives 2, and 10
            // minutes or an end already passed gives 1.
            return new PlanNotice.Ending(soonest.plan, Math.Max(1, (int)Math.Ceiling(soonest.Left.TotalHours)));
        }
    }

    public async Task LinkAsync(DebridService service, string token)
    {
        // If linking throws, RelinkNeeded and Me are left unchanged.
        await api.LinkDebridAccount(new LinkDebridAccountBody { Token = token }, service);
        await LinkedAsync(service);
    }

    // Once a service has been linked: it no longer needs relinking, and Me is reread so it lists it.
    public async Task LinkedAsync(DebridService service)
    {
        RelinkNeeded.Remove(service);
        await RefreshAsync();
        // RelinkNeeded is mutated in place, which raises no event of its own, so NeedsAttention is
        // raised here.
        OnPropertyChanged(nameof(NeedsAttention));
    }

    public async Task UnlinkAsync(DebridService service)
    {
        // The service leaves RelinkNeeded only after the unlink call succeeds.
        await api.UnlinkDebridAccount(service);
        RelinkNeeded.Remove(service);
        await RefreshAsync();
        OnPropertyChanged(nameof(NeedsAttention));
    }

    public void MarkRelinkNeeded(DebridService service)
    {
        RelinkNeeded.Add(service);
        OnPropertyChanged(nameof(NeedsAttention));
        // The set instance stays the same, so bindings on RelinkNeeded are told explicitly.
        OnPropertyChanged(nameof(RelinkNeeded));
    }

    // Optimistic: Me is replaced by a copy whose DebridAccounts follow the new order, so ServiceOrder
    // and ActiveService follow at once instead of after the round trip; the server's state is reread
    // once the PATCH succeeds.
    public async Task ReorderAsync(IReadOnlyList<DebridService> order)
    {
        // First throws InvalidOperationException if order names a service that has no linked
        // account.
        if (Me is { } current)
            // The accounts stay put, their order becomes the priority order — ToList materialises
            // before the replacement is assigned.
            Me = current with
            {
                DebridAccounts = order
                    .Select(service => current.DebridAccounts.First(account => account.Service == service))
                    .ToList(),
            };
        await api.UpdatePreferences(new UpdatePreferencesBody { ServiceOrder = order.ToList() });
        // Rereads the server's order after the PATCH, replacing the reordered copy.
        await RefreshAsync();
    }

    // The resolution ceiling, shown at once and then patched on the server.
    public async Task SetMaxResolutionAsync(Resolution resolution)
    {
        if (Me is { } current) Me = current with { Preferences = current.Preferences with { MaxResolution = resolution } };
        await api.UpdatePreferences(new UpdatePreferencesBody { MaxResolution = resolution });
    }
}
