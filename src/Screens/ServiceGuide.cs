/*
 * Holds a fixed table of the debrid services for the key-entry screen, each record pairing a
 * DebridService with its initials, whether it connects by device code, and its site, sign-up, key
 * and optional device addresses. All gives the order the page shows them in, Signup names the
 * subset offered for sign-up, and Of looks up a record by service. Only the entries that connect
 * by code set DeviceUrl; the others leave it null.
 */
using Gardanor.Api;

namespace Gardanor.Screens;

/// <summary>
/// A debrid service as the key-entry screen presents it.
/// </summary>
public sealed record ServiceGuide(
    DebridService Service,
    string Initials,
    bool ConnectsWithCode,
    string Site,
    string SignupUrl,
    string KeyUrl,
    string KeyPage,
    string? DeviceUrl = null)
{
    /// <summary>The services, in the order the page shows them.</summary>
    public static readonly IReadOnlyList<ServiceGuide> All =
    [
        new(DebridService.Realdebrid, "RD", ConnectsWithCode: true, "real-debrid.com",
            "https://real-debrid.com/", "https://real-debrid.com/apitoken", "API token page",
            "https://real-debrid.com/device"),
        new(DebridService.Torbox, "TB", ConnectsWithCode: true, "torbox.app",
            "https://torbox.app/", "https://torbox.app/settings", "settings page",
            "https://torbox.app/oauth/device"),
        new(DebridService.Premiumize, "PM", ConnectsWithCode: false, "premiumize.me",
            "https://www.premiumize.me/", "https://www.premiumize.me/account", "account page"),
        new(DebridService.Alldebrid, "AD", ConnectsWithCode: false, "alldebrid.com",
            "https://alldebrid.com/", "https://alldebrid.com/apikeys/", "API keys page"),
        new(DebridService.Debridlink, "DL", ConnectsWithCode: false, "debrid-link.com",
            "https://debrid-link.com/", "https://debrid-link.com/webapp/apikey", "API key page")
    ];

    /// <summary>The services offered for sign-up.</summary>
    public static readonly IReadOnlyList<DebridService> Signup = [DebridService.Realdebrid, DebridService.Premiumize];

    /// <summary>
    /// First throws InvalidOperationException when no entry matches, so a DebridService value
    /// without a row in All makes this throw. If a service appeared twice, the earlier row in page
    /// order would win.
    /// </summary>
    public static ServiceGuide Of(DebridService service) => All.First(guide => guide.Service == service);
}
