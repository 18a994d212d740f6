/*
 * Stands in for the backend's account routes: the profile (/v1/me) with its linked streaming
 * services and preferences, deleting the account, the Windows client release, linking a service by
 * a pasted key or by a device code (entered on a small page the stand-in serves at /device), and
 * the services' plans. State is per user, in memory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GardanorStandIn;

public static partial class Account
{
    /// <summary>Preferences as the client reads them (serviceOrder is also the accounts' order).</summary>
    public sealed class Preferences
    {
        public string MaxResolution { get; set; } = "4K";
        public List<string> ServiceOrder { get; set; } = [];
        public string AudioLanguage { get; set; } = "en";
        public string SubtitleLanguage { get; set; } = "en";
        public List<string> AudioLanguages { get; set; } = ["en"];
        public List<string> SubtitleLanguages { get; set; } = ["en"];
        public string SourcesAddonUrl { get; set; }
        public bool? AiMatching { get; set; }
    }

    /// <summary>A linked service, as DebridAccount; Ends is when its paid time runs out.</summary>
    public sealed record Linked(string Service, string Label, string Origin, DateTimeOffset LinkedAt, DateTimeOffset Ends);

    public sealed class State
    {
        public Preferences Preferences { get; } = new();
        public ConcurrentDictionary<string, Linked> Accounts { get; } = new();
    }

    /// <summary>A device code waiting for its user code to be entered on the /device page.</summary>
    private sealed class Device
    {
        public string User { get; init; }
        public string Service { get; init; }
        public string UserCode { get; init; }
        public DateTimeOffset Expires { get; init; }
        public bool Entered { get; set; }
    }

    public static readonly ConcurrentDictionary<string, State> Store = new();
    private static readonly ConcurrentDictionary<string, Device> Devices = new(); // device code -> device

    public static readonly string[] Services = ["realdebrid", "premiumize", "torbox", "alldebrid", "debridlink"];
    private static readonly string[] Resolutions = ["4K", "1080p", "720p", "SD"];

    /// <summary>How long a device code can be entered.</summary>
    public static TimeSpan DeviceLifetime { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>The Windows release the update check reads; Release:Latest / Release:Min / Release:DownloadUrl set it.</summary>
    public static string LatestVersion { get; set; } = "1.0.0";
    public static string MinVersion { get; set; } = "1.0.0";
    public static string DownloadUrl { get; set; }

    [GeneratedRegex("^[A-Za-z0-9_-]{20,}$")]
    private static partial Regex KeyShape();

    public static void Map(RouteGroupBuilder v1, WebApplication app)
    {
        LatestVersion = app.Configuration["Release:Latest"] ?? LatestVersion;
        MinVersion = app.Configuration["Release:Min"] ?? MinVersion;
        DownloadUrl = app.Configuration["Release:DownloadUrl"] ?? DownloadUrl;

        v1.MapGet("/me", (HttpRequest request) =>
        {
            var user = StandIn.UserOf(request);
            var state = Store.For(user);
            return StandIn.Reply(new
            {
                id = user,
                email = Auth.EmailOf(user),
                debridAccounts = Ordered(state).Select(a => new { service = a.Service, label = a.Label, origin = a.Origin, linkedAt = a.LinkedAt.ToString("O") }),
                preferences = state.Preferences,
            });
        });

        v1.MapPatch("/me/preferences", async (HttpRequest request) =>
        {
            var state = Store.For(StandIn.UserOf(request));
            var body = await StandIn.BodyAsync(request);
            var next = state.Preferences;
            if (body["maxResolution"] is { } resolution)
            {
                if (!Resolutions.Contains(Str(resolution))) return StandIn.Error(400, "bad_request", "maxResolution must be one of 4K, 1080p, 720p, SD");
                next.MaxResolution = Str(resolution);
            }
            if (body["serviceOrder"] is JsonArray order)
            {
                var services = order.Select(Str).ToList();
                // An order names each linked service once, and nothing else.
                if (services.Distinct().Count() != services.Count || !services.Order().SequenceEqual(state.Accounts.Keys.Order()))
                    return StandIn.Error(400, "bad_request", "serviceOrder must list each linked service once");
                next.ServiceOrder = services;
            }
            if (body["audioLanguage"] is { } audio) next.AudioLanguage = Str(audio);
            if (body["subtitleLanguage"] is { } subtitle) next.SubtitleLanguage = Str(subtitle);
            if (body["audioLanguages"] is JsonArray audios) next.AudioLanguages = audios.Select(Str).ToList();
            if (body["subtitleLanguages"] is JsonArray subtitles) next.SubtitleLanguages = subtitles.Select(Str).ToList();
            // A null here removes the add-on, so presence is what counts.
            if (body.ContainsKey("sourcesAddonUrl"))
            {
                var url = Str(body["sourcesAddonUrl"]);
                if (url is not null && !Uri.TryCreate(url, UriKind.Absolute, out _)) return StandIn.Error(400, "bad_request", "sourcesAddonUrl must be an absolute URL");
                next.SourcesAddonUrl = url;
            }
            if (body.ContainsKey("aiMatching")) next.AiMatching = body["aiMatching"]?.GetValue<bool>();
            return StandIn.Reply(next);
        });

        v1.MapDelete("/me", (HttpRequest request) =>
        {
            var user = StandIn.UserOf(request);
            // The answer counts what went, per kind of thing kept.
            var deleted = new Dictionary<string, int>();
            if (Store.TryRemove(user, out var account)) deleted["debridAccounts"] = account.Accounts.Count;
            if (Library.Store.TryRemove(user, out var library))
            {
                deleted["favorites"] = library.Favorites.Count;
                deleted["watchLater"] = library.WatchLater.Count;
                deleted["progress"] = library.Progress.Count;
            }
            Auth.Forget(user);
            deleted["users"] = 1;
            return StandIn.Reply(new { deleted });
        });

        v1.MapGet("/clients/{platform}", (HttpRequest request, string platform) => platform != "windows"
            ? StandIn.Error(404, "not_found", "No client for " + platform)
            : StandIn.Reply(new
            {
                platform,
                latestVersion = LatestVersion,
                minVersion = MinVersion,
                downloadUrl = DownloadUrl ?? Self(request) + "/download/windows",
            }));
        app.MapGet("/download/windows", () => Results.Text($"Gardanor {LatestVersion} for Windows (stand-in download page)"));

        v1.MapPut("/debrid-accounts/{service}", async (HttpRequest request, string service) =>
        {
            if (!Services.Contains(service)) return StandIn.Error(404, "not_found", "Unknown service " + service);
            var key = Str((await StandIn.BodyAsync(request))["token"])?.Trim();
            if (string.IsNullOrEmpty(key)) return StandIn.Error(400, "bad_request", "token is required");
            // The real service would refuse a key of the wrong shape; the stand-in refuses it the same way.
            if (!KeyShape().IsMatch(key)) return StandIn.Error(401, "upstream_error", "The service did not accept that key", "wrong_login");
            var linked = Link(StandIn.UserOf(request), service, "key …" + key[^4..], TimeSpan.FromDays(30));
            return StandIn.Reply(new { service, label = linked.Label, origin = linked.Origin, linkedAt = linked.LinkedAt.ToString("O") });
        });

        v1.MapDelete("/debrid-accounts/{service}", (HttpRequest request, string service) =>
        {
            var state = Store.For(StandIn.UserOf(request));
            state.Accounts.TryRemove(service, out _);
            state.Preferences.ServiceOrder.Remove(service);
            return Results.NoContent();
        });

        v1.MapGet("/debrid-accounts/plans", (HttpRequest request) =>
            StandIn.Reply(Ordered(Store.For(StandIn.UserOf(request))).Select(a => new
            {
                service = a.Service,
                active = a.Ends > DateTimeOffset.UtcNow,
                endsAt = a.Ends.ToString("O"),
                renewUrl = Self(request) + "/device",
            })));

        v1.MapPost("/debrid-accounts/{service}/device", (HttpRequest request, string service) =>
        {
            if (service is not ("realdebrid" or "torbox")) return StandIn.Error(404, "not_found", "No device sign-in for " + service);
            var deviceCode = Guid.NewGuid().ToString("N");
            var userCode = Letters(4) + "-" + Letters(4);
            var device = new Device { User = StandIn.UserOf(request), Service = service, UserCode = userCode, Expires = DateTimeOffset.UtcNow + DeviceLifetime };
            Devices[deviceCode] = device;
            return StandIn.Reply(new
            {
                deviceCode,
                userCode,
                verificationUrl = Self(request) + "/device",
                verificationUrlComplete = Self(request) + "/device?code=" + userCode,
                intervalSeconds = 3,
                expiresAt = device.Expires.ToString("O"),
            });
        });

        v1.MapPost("/debrid-accounts/{service}/device/poll", async (HttpRequest request, string service) =>
        {
            var user = StandIn.UserOf(request);
            var code = Str((await StandIn.BodyAsync(request))["deviceCode"]);
            if (code is null || !Devices.TryGetValue(code, out var device) || device.User != user || device.Service != service)
                return StandIn.Error(404, "not_found", "Unknown device code");
            if (device.Expires < DateTimeOffset.UtcNow)
            {
                Devices.TryRemove(code, out _);
                return StandIn.Error(400, "bad_request", "The code expired. Start again.", "expired");
            }
            if (!device.Entered) return StandIn.Reply(new { status = "pending" });
            Devices.TryRemove(code, out _);
            // A device sign-in at TorBox starts its trial week; the others a paid month.
            Link(user, service, Auth.EmailOf(user) ?? service, service == "torbox" ? TimeSpan.FromDays(7) : TimeSpan.FromDays(30));
            return StandIn.Reply(new { status = "linked" });
        });

        // The page a person enters the user code on, as the service's own site would have it.
        app.MapGet("/device", (string code) => Page(code, null));
        app.MapPost("/device", async (HttpRequest request) =>
        {
            var code = (await request.ReadFormAsync())["code"].ToString().Trim().ToUpperInvariant();
            var device = Devices.Values.FirstOrDefault(d => d.UserCode == code && d.Expires > DateTimeOffset.UtcNow);
            if (device is null) return Page(code, "That code is wrong or has expired.");
            device.Entered = true;
            return Page(null, "Linked. Go back to Gardanor.");
        });
    }

    /// <summary>Links (or relinks) a service: it joins the end of the service order the first time.</summary>
    private static Linked Link(string user, string service, string label, TimeSpan paid)
    {
        var state = Store.For(user);
        var now = DateTimeOffset.UtcNow;
        var linked = state.Accounts[service] = new Linked(service, label, "linked", now, now + paid);
        lock (state.Preferences)
            if (!state.Preferences.ServiceOrder.Contains(service)) state.Preferences.ServiceOrder.Add(service);
        return linked;
    }

    /// <summary>The linked accounts in the stored service order.</summary>
    private static IEnumerable<Linked> Ordered(State state) =>
        state.Preferences.ServiceOrder.Where(state.Accounts.ContainsKey).Select(s => state.Accounts[s]);

    private static IResult Page(string code, string message) => Results.Content($"""
        <!doctype html><meta charset="utf-8"><title>Link a device</title>
        <form method="post" action="/device"><p>Enter the code shown in Gardanor.</p>
        <input name="code" value="{WebUtility.HtmlEncode(code ?? "")}" autofocus> <button>Link</button></form>
        <p>{WebUtility.HtmlEncode(message ?? "")}</p>
        """, "text/html; charset=utf-8");

    /// <summary>This stand-in's own scheme://host, so links it hands out lead back to it.</summary>
    public static string Self(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string Letters(int count) =>
        new(Enumerable.Range(0, count).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());

    private static string Str(JsonNode node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
