/*
 * Stands in for the Supabase-style sign-in service under /auth/v1: sign-up with an emailed
 * confirmation code, password / refresh / PKCE grants, emailed sign-in and recovery codes, a new
 * password, logout, the settings that name the social providers, and authorize, which sends the
 * browser straight back to the app's loopback redirect with a code. Codes go through Mailbox;
 * access tokens land in StandIn.AccessTokens so the backend knows whose state a request touches.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GardanorStandIn;

public static class Auth
{
    /// <summary>An account; Password is null for one made by an emailed code.</summary>
    private sealed class User
    {
        public string Id { get; init; }
        public string Email { get; init; }
        public string Password { get; set; }
        public bool Confirmed { get; set; }
    }

    /// <summary>A signed-in session, found by its refresh token.</summary>
    private sealed record Session(string UserId, string AccessToken);

    /// <summary>A browser sign-in waiting for the app's PKCE exchange.</summary>
    private sealed record Flow(string UserId, string Challenge, DateTimeOffset Expires);

    private static readonly ConcurrentDictionary<string, User> Users = new();      // lower-cased email -> user
    private static readonly ConcurrentDictionary<string, Session> Sessions = new(); // refresh token -> session
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Expiry = new(); // access token -> end
    private static readonly ConcurrentDictionary<string, Flow> Flows = new();       // auth code -> flow

    /// <summary>Seconds an access token lives; a test may shorten it to see the client refresh.</summary>
    public static int TokenSeconds { get; set; } = 3600;

    /// <summary>Social providers switched on, as the settings route reports them.</summary>
    public static string[] Providers { get; set; } = ["google", "facebook"];

    public static void Map(WebApplication app)
    {
        if (app.Configuration["Providers"] is { } providers)
            Providers = providers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The browser hop carries no apikey, so authorize sits outside the keyed group.
        app.MapGet("/auth/v1/authorize", Authorize);

        var auth = app.MapGroup("/auth/v1").AddEndpointFilter(async (context, next) =>
            string.IsNullOrEmpty(context.HttpContext.Request.Headers["apikey"])
                ? Fail(401, "no_api_key", "No API key found in request")
                : await next(context));

        auth.MapPost("/signup", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var email = Text(body, "email");
            var password = Text(body, "password");
            if (!LooksLikeEmail(email)) return Fail(400, "email_address_invalid", "Email address is invalid");
            if (password is not { Length: >= 8 }) return Fail(422, "weak_password", "Password should be at least 8 characters");
            var user = Users.GetOrAdd(email.ToLowerInvariant(), _ => new User { Id = Guid.NewGuid().ToString(), Email = email });
            // A taken address answers like a new one but with no identities, so nobody learns it exists.
            if (user.Confirmed) return StandIn.Reply(new { id = Guid.NewGuid().ToString(), email, identities = Array.Empty<object>() });
            user.Password = password;
            Mailbox.Send(email, "signup");
            return StandIn.Reply(UserJson(user, sent: true));
        });

        auth.MapPost("/token", async (HttpRequest request, string grant_type) =>
        {
            var body = await StandIn.BodyAsync(request);
            switch (grant_type)
            {
                case "password":
                    var user = Find(Text(body, "email"));
                    if (user?.Password is null || user.Password != Text(body, "password"))
                        return Fail(400, "invalid_credentials", "Invalid login credentials");
                    if (!user.Confirmed) return Fail(400, "email_not_confirmed", "Email not confirmed");
                    return SessionFor(user);
                case "refresh_token":
                    // Refresh tokens are spent once; the reply carries the next one.
                    if (Text(body, "refresh_token") is not { } refresh || !Sessions.TryRemove(refresh, out var old)
                        || ById(old.UserId) is not { } owner)
                        return Fail(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                    return SessionFor(owner);
                case "pkce":
                    if (Text(body, "auth_code") is not { } code || !Flows.TryRemove(code, out var flow))
                        return Fail(404, "flow_state_not_found", "invalid flow state, no valid flow state found");
                    if (flow.Expires < DateTimeOffset.UtcNow) return Fail(400, "flow_state_expired", "Flow state has expired");
                    if (Text(body, "code_verifier") is not { } verifier || Challenge(verifier) != flow.Challenge)
                        return Fail(400, "bad_code_verifier", "code challenge does not match previously saved code verifier");
                    return ById(flow.UserId) is { } signedIn ? SessionFor(signedIn) : Fail(404, "user_not_found", "User not found");
                default:
                    return Fail(400, "unsupported_grant_type", "Unsupported grant type");
            }
        });

        auth.MapPost("/otp", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var email = Text(body, "email");
            if (!LooksLikeEmail(email)) return Fail(400, "email_address_invalid", "Email address is invalid");
            if (Find(email) is null && body["create_user"]?.GetValue<bool>() != true)
                return Fail(422, "otp_disabled", "Signups not allowed for otp");
            Users.GetOrAdd(email.ToLowerInvariant(), _ => new User { Id = Guid.NewGuid().ToString(), Email = email });
            Mailbox.Send(email, "email");
            return StandIn.Reply(new { });
        });

        auth.MapPost("/verify", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var email = Text(body, "email") ?? "";
            var purpose = Text(body, "type") switch { "signup" => "signup", "email" or "magiclink" => "email", "recovery" => "recovery", _ => null };
            var user = Find(email);
            if (purpose is null || user is null || !Mailbox.Take(email, purpose, Text(body, "token") ?? ""))
                return Fail(403, "otp_expired", "Token has expired or is invalid");
            user.Confirmed = true;
            return SessionFor(user);
        });

        auth.MapPost("/resend", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            if (Text(body, "type") != "signup") return Fail(400, "validation_failed", "Only signup codes can be resent here");
            // Only a pending sign-up gets a new code; any other address answers the same, unmailed.
            if (Find(Text(body, "email")) is { Confirmed: false } user) Mailbox.Send(user.Email, "signup");
            return StandIn.Reply(new { });
        });

        auth.MapPost("/recover", async (HttpRequest request) =>
        {
            var body = await StandIn.BodyAsync(request);
            var email = Text(body, "email");
            if (!LooksLikeEmail(email)) return Fail(400, "email_address_invalid", "Email address is invalid");
            if (Find(email) is { } user) Mailbox.Send(user.Email, "recovery");
            return StandIn.Reply(new { });
        });

        auth.MapPut("/user", async (HttpRequest request) =>
        {
            if (ById(StandIn.UserOf(request)) is not { } user) return Fail(401, "no_authorization", "This endpoint requires a valid Bearer token");
            var password = Text(await StandIn.BodyAsync(request), "password");
            if (password is not { Length: >= 8 }) return Fail(422, "weak_password", "Password should be at least 8 characters");
            if (password == user.Password) return Fail(422, "same_password", "New password should be different from the old password.");
            user.Password = password;
            return StandIn.Reply(UserJson(user, sent: false));
        });

        auth.MapPost("/logout", (HttpRequest request) =>
        {
            if (StandIn.UserOf(request) is not { } user) return Fail(401, "no_authorization", "This endpoint requires a valid Bearer token");
            // Global scope, as the service defaults to: every session of the user ends.
            Revoke(user);
            return Results.NoContent();
        });

        auth.MapGet("/settings", () => StandIn.Reply(new
        {
            external = new JsonObject(new[] { "email" }.Concat(Providers).Select(p => KeyValuePair.Create(p, (JsonNode)true))),
            disable_signup = false,
            mailer_autoconfirm = false,
        }));
    }

    /// <summary>
    /// No real provider stands behind the stand-in: the provider's account is the login_hint address,
    /// or one named after the provider, and the browser goes straight back with a code.
    /// </summary>
    private static IResult Authorize(string provider, string redirect_to, string code_challenge, string code_challenge_method, string login_hint)
    {
        if (provider is null || !Providers.Contains(provider)) return Fail(400, "provider_disabled", "Unsupported provider: provider is not enabled");
        if (!Uri.TryCreate(redirect_to, UriKind.Absolute, out var back) || !back.IsLoopback)
            return Fail(400, "validation_failed", "redirect_to must be a loopback address");
        if (string.IsNullOrEmpty(code_challenge) || !string.Equals(code_challenge_method, "s256", StringComparison.OrdinalIgnoreCase))
            return Fail(400, "validation_failed", "PKCE needs a code_challenge with method s256");
        var email = LooksLikeEmail(login_hint) ? login_hint : $"{provider}-user@standin.invalid";
        var user = Users.GetOrAdd(email.ToLowerInvariant(), _ => new User { Id = Guid.NewGuid().ToString(), Email = email });
        user.Confirmed = true;
        var code = Guid.NewGuid().ToString("N");
        Flows[code] = new Flow(user.Id, code_challenge, DateTimeOffset.UtcNow.AddMinutes(5));
        var separator = back.Query.Length > 0 ? "&" : "?";
        return Results.Redirect(redirect_to + separator + "code=" + code);
    }

    /// <summary>The signed-up address of a user id, or null once the account is gone.</summary>
    public static string EmailOf(string userId) => ById(userId)?.Email;

    /// <summary>Whether an access token has outlived its lifetime.</summary>
    public static bool Expired(string accessToken) =>
        Expiry.TryGetValue(accessToken, out var end) && end < DateTimeOffset.UtcNow;

    /// <summary>Deletes the account and ends all its sessions.</summary>
    public static void Forget(string userId)
    {
        Revoke(userId);
        if (ById(userId) is { } user) Users.TryRemove(user.Email.ToLowerInvariant(), out _);
    }

    private static void Revoke(string userId)
    {
        foreach (var (token, owner) in StandIn.AccessTokens)
            if (owner == userId) { StandIn.AccessTokens.TryRemove(token, out _); Expiry.TryRemove(token, out _); }
        foreach (var (refresh, session) in Sessions)
            if (session.UserId == userId) Sessions.TryRemove(refresh, out _);
    }

    private static IResult SessionFor(User user)
    {
        var access = user.Id + "." + Guid.NewGuid().ToString("N");
        var refresh = Guid.NewGuid().ToString("N");
        StandIn.AccessTokens[access] = user.Id;
        Expiry[access] = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds);
        Sessions[refresh] = new Session(user.Id, access);
        return StandIn.Reply(new
        {
            access_token = access,
            token_type = "bearer",
            expires_in = TokenSeconds,
            refresh_token = refresh,
            user = UserJson(user, sent: false),
        });
    }

    private static object UserJson(User user, bool sent) => new
    {
        id = user.Id,
        email = user.Email,
        confirmation_sent_at = sent ? DateTimeOffset.UtcNow.ToString("O") : null,
        identities = new[] { new { provider = "email", user_id = user.Id, identity_id = user.Id } },
    };

    /// <summary>The service's error form: error_code and msg, with the status as a number in code.</summary>
    private static IResult Fail(int status, string errorCode, string message) =>
        Results.Json(new { code = status, error_code = errorCode, msg = message }, StandIn.Json, statusCode: status);

    private static User Find(string email) =>
        email is not null && Users.TryGetValue(email.ToLowerInvariant(), out var user) ? user : null;

    private static User ById(string id) => id is null ? null : Users.Values.FirstOrDefault(u => u.Id == id);

    private static string Text(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static bool LooksLikeEmail(string email) =>
        email is not null && email.IndexOf('@') is > 0 and var at && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.');

    /// <summary>S256: base64url of the SHA-256 of the verifier, unpadded.</summary>
    private static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
