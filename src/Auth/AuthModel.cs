/*
 * Keeps one signed-in session for the app. Every sign-in path (password, signup, emailed code,
 * browser PKCE exchange) ends in Store, which writes the session to SessionStore, sets the field
 * and then updates the observable properties on the UI thread through Apply. Backend calls go
 * through Request, PostAsync and SendAsync, which add the apikey header under auth/v1/ and turn
 * network failures and unsuccessful replies into AuthException. AccessTokenAsync hands out the
 * stored token, refreshing it behind a one-slot semaphore when under a minute remains, and clears
 * the session when the refresh gets a 4xx. The Recovering flag, raised when a recovery code is
 * verified, keeps InApp false until SetNewPasswordAsync succeeds or the person skips; it is stored
 * with the session, so a restart in between keeps the gate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Gardanor.Auth;

/// <summary>
/// The signed-in session: persisted so it outlives a restart, refreshed on demand (Supabase
/// sessions last an hour), and the single gate the app sits behind.
/// </summary>
public sealed partial class AuthModel : ObservableObject
{
    // One process-wide client: HttpClient pools its own sockets, and a client per call leaves
    // sockets in TIME_WAIT.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Social sign-in methods the app can draw buttons for.</summary>
    public static readonly IReadOnlyList<string> SocialProviders = ["google", "facebook"];

    public enum AuthState { SignedOut, SignedIn }

    /// <summary>
    /// InApp is derived from this, so changes also raise InApp.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InApp))]
    private AuthState state = AuthState.SignedOut;

    /// <summary>The account the plans belong to; <c>user_id</c> on the backend.</summary>
    [ObservableProperty] private string? userId;
    [ObservableProperty] private string? email;

    /// <summary>
    /// The recovery session delivers a working session, so the no-password gate has to hold
    /// until the person picks a password or skips. Without it a forgetful person could change
    /// their email or sign in with a fresh code and leave the old password live on the account.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InApp))]
    private bool recovering;

    /// <summary>
    /// The stored session carries the flag, so lowering it is written too; otherwise the next
    /// launch would raise the gate again after a password was set or skipped.
    /// </summary>
    partial void OnRecoveringChanged(bool value)
    {
        if (session is { } current && current.Recovering != value) SessionStore.Write(session = current with { Recovering = value });
    }

    /// <summary>
    /// Read off the UI thread by AccessTokenAsync; Store sets it directly so a token request right
    /// after sign-in sees the new session before the UI update runs.
    /// </summary>
    private StoredSession? session;
    /// <summary>
    /// One refresh at a time; waiting callers re-check the session afterwards, so a burst of
    /// stale-token calls spends the refresh token once.
    /// </summary>
    private readonly SemaphoreSlim refreshing = new(1, 1);

    public AuthModel()
    {
        // Apply runs directly here, not through App.OnUi, so the properties are set before the
        // constructor returns.
        session = SessionStore.Read();
        Apply(session);
        // A recovery cut short by a restart comes back gated.
        Recovering = session?.Recovering == true;
    }

    // A recovery session is a session — until the password is set, the app stays gated.
    public bool InApp => State == AuthState.SignedIn && !Recovering;

    /// <summary>
    /// A null session gives SignedOut and clears UserId and Email; callers other than the
    /// constructor reach this through App.OnUi.
    /// </summary>
    private void Apply(StoredSession? next)
    {
        session = next;
        UserId = next?.UserId;
        Email = next?.Email;
        State = next is null ? AuthState.SignedOut : AuthState.SignedIn;
    }

    /// <summary>A live bearer token for backend calls, refreshing it first when stale.</summary>
    public async Task<string?> AccessTokenAsync(CancellationToken cancel = default)
    {
        var current = session;
        if (current is null) return null;
        // The 60-second margin: a token with 90 seconds left is returned as is, one with 30
        // seconds left goes on to refresh.
        if (current.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(60)) return current.AccessToken;

        await refreshing.WaitAsync(cancel);
        try
        {
            // Re-read after the wait: another caller may already have refreshed, and its new token
            // is returned without a second refresh.
            current = session;
            if (current is null) return null;
            if (current.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(60)) return current.AccessToken;
            // Store puts the new session in the field for later callers, but only while the session
            // refreshed is still the one held: a sign-out during the refresh is not undone by its reply.
            var json = await PostAsync("token?grant_type=refresh_token", new { refresh_token = current.RefreshToken }, cancel);
            return session?.RefreshToken == current.RefreshToken ? Store(json).AccessToken : null;
        }
        catch (AuthException ex) when (ex.Status is >= 400 and < 500)
        {
            // Network failures (status 0) and 5xx replies fall outside the filter and reach the
            // caller with the session kept.
            SignOutLocally();  // the refresh token died too; stop sending a dead session around
            return null;
        }
        finally
        {
            // WaitAsync sits before the try, so a cancelled wait never releases a slot it did not
            // take.
            refreshing.Release();
        }
    }

    public Task SignInAsync(string email, string password)
        => TokenAsync("password", new { email, password }, default);

    /// <summary>
    /// Returns true when the project asks new accounts to confirm their email first. An
    /// already-registered address comes back as a "success" with no identities, which is how
    /// Supabase avoids disclosing that an account exists.
    /// </summary>
    public async Task<bool> SignUpAsync(string email, string password)
    {
        var json = await PostAsync("signup", new { email, password }, default);
        // When the project needs no confirmation the reply already carries a session, which is
        // stored.
        if (json["access_token"] is not null) { Store(json); return false; }
        // The user object may be nested under "user" or be the reply itself.
        var user = json["user"] ?? json;
        if (user["identities"] is JsonArray identities && identities.Count == 0)
        {
            // Status 0 because the HTTP reply itself was a success.
            throw new AuthException("user_already_exists", "This email already has an account.", 0);
        }
        return true;
    }

    /// <summary>
    /// create_user lets the same code sign up an unknown address.
    /// </summary>
    public Task SendSignInCodeAsync(string email)
        => PostAsync("otp", new { email, create_user = true }, default);

    public Task SendResetCodeAsync(string email) => PostAsync("recover", new { email }, default);

    /// <summary>
    /// Any purpose other than Signup or Email, that is Recovery, resends a reset code.
    /// </summary>
    public Task ResendCodeAsync(string email, CodePurpose purpose) => purpose switch
    {
        CodePurpose.Signup => PostAsync("resend", new { type = "signup", email }, default),
        CodePurpose.Email => SendSignInCodeAsync(email),
        _ => SendResetCodeAsync(email),
    };

    public async Task VerifyCodeAsync(string email, string token, CodePurpose purpose)
    {
        // Raised before the session lands, so a recovery sign-in never shows InApp as true.
        Recovering = purpose == CodePurpose.Recovery;
        try
        {
            var type = purpose switch { CodePurpose.Signup => "signup", CodePurpose.Email => "email", _ => "recovery" };
            Store(await PostAsync("verify", new { type, email, token }, default));
        }
        catch
        {
            // On a failed verify the gate is lowered again and the error rethrown.
            Recovering = false;
            throw;
        }
    }

    /// <summary>
    /// Ends the recovery gate with a new password. On failure the recovery session stays live
    /// and the same step is retryable — letting it through would leave someone signed in with
    /// no password to sign in again with.
    /// </summary>
    public async Task SetNewPasswordAsync(string password)
    {
        // Going through AccessTokenAsync refreshes a stale recovery token first; null means no
        // session or a rejected refresh.
        var token = await AccessTokenAsync() ?? throw new AuthException(null, "Your sign-in expired. Start again.", 0);
        using var request = Request(HttpMethod.Put, "user");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new { password });
        // SendAsync throws on any unsuccessful reply, so the gate only lifts once the backend
        // accepted the password.
        await SendAsync(request, default);
        Recovering = false;
    }

    public void SkipNewPassword() => Recovering = false;

    /// <summary>
    /// Asked once, and the same for everyone — best-effort, so a failed fetch only loses button
    /// rows.
    /// </summary>
    private Task<IReadOnlyList<string>>? enabledProviders;
    /// <summary>
    /// The task itself is cached, so callers share one fetch and an empty result from a failure is
    /// kept for the object's lifetime.
    /// </summary>
    public Task<IReadOnlyList<string>> EnabledProvidersAsync() => enabledProviders ??= ReadProvidersAsync();

    private static async Task<IReadOnlyList<string>> ReadProvidersAsync()
    {
        try
        {
            using var request = Request(HttpMethod.Get, "settings");
            using var response = await Http.SendAsync(request);
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            // Keeps SocialProviders order; a provider is listed only when external.<name> is JSON
            // true, and any parse or type failure lands in the catch and yields no providers.
            return SocialProviders.Where(p => json?["external"]?[p]?.GetValue<bool>() == true).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Runs the browser hop. False when the person lets the window close.</summary>
    public async Task<bool> SignInWithAsync(string provider, CancellationToken cancel)
    {
        var result = await OAuthLoopback.AuthorizeAsync(AppConfig.SupabaseUrl, provider, cancel);
        // A closed window leaves the session untouched.
        if (result is null) return false;
        Store(await PostAsync("token?grant_type=pkce", new { auth_code = result.Code, code_verifier = result.Verifier }, cancel));
        return true;
    }

    public async Task SignOutAsync()
    {
        // Captured before SignOutLocally clears the session, since the logout call needs it.
        var token = session?.AccessToken;
        Recovering = false;
        SignOutLocally();
        // The server logout is best-effort and happens after local state is already cleared.
        if (token is null) return;
        try
        {
            using var request = Request(HttpMethod.Post, "logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using (await Http.SendAsync(request)) { }
        }
        catch { /* the device is already signed out */ }
    }

    /// <summary>Drops the session when the backend says it is no longer accepted — a password or email change elsewhere.</summary>
    public void SignOutLocally()
    {
        SessionStore.Clear();
        // The store is cleared on the caller's thread, but the field only goes null when Apply
        // runs on the UI thread.
        App.OnUi(() => Apply(null));
    }

    private async Task<StoredSession> TokenAsync(string grant, object body, CancellationToken cancel)
    {
        return Store(await PostAsync("token?grant_type=" + grant, body, cancel));
    }

    private StoredSession Store(JsonNode json)
    {
        // With the default 3600, ExpiresAt is an hour out and AccessTokenAsync refreshes once
        // under 60 seconds remain, after about 59 minutes.
        var seconds = json["expires_in"]?.GetValue<int>() ?? 3600;
        // A reply without access_token or refresh_token throws here, before anything is written; a
        // missing user id becomes an empty string.
        var next = new StoredSession(
            json["access_token"]!.GetValue<string>(),
            json["refresh_token"]!.GetValue<string>(),
            DateTimeOffset.UtcNow.AddSeconds(seconds),
            json["user"]?["id"]?.GetValue<string>() ?? "",
            json["user"]?["email"]?.GetValue<string>(),
            Recovering);
        // Persisted first, so a restart after this point restores the session.
        SessionStore.Write(next);
        session = next;
        App.OnUi(() => Apply(next));
        return next;
    }

    private static HttpRequestMessage Request(HttpMethod method, string path)
        => new(method, new Uri(AppConfig.SupabaseUrl, "auth/v1/" + path))
        {
            Headers = { { "apikey", AppConfig.SupabasePublishableKey } },
        };

    private static async Task<JsonNode> PostAsync(string path, object body, CancellationToken cancel)
    {
        using var request = Request(HttpMethod.Post, path);
        request.Content = JsonContent.Create(body);
        return await SendAsync(request, cancel);
    }

    private static async Task<JsonNode> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, cancel);
        }
        catch (HttpRequestException)
        {
            throw new AuthException("network", "Can't reach Gardanor right now. Check your connection and try again.", 0);
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new AuthException("network", "Can't reach Gardanor right now. Check your connection and try again.", 0);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancel);
            JsonNode? json = null;
            // An empty body counts as an empty object so bodiless successes pass; an unparsable
            // body leaves json null.
            try { json = body.Length == 0 ? new JsonObject() : JsonNode.Parse(body); }
            catch (System.Text.Json.JsonException) { }

            // A non-JSON reply fails even with a success status.
            if (!response.IsSuccessStatusCode || json is null)
            {
                // Several field names are tried in order, first string wins; a reply with none
                // gets a null code and the generic message.
                var code = Text(json?["error_code"]) ?? Text(json?["code"]) ?? Text(json?["error"]);
                var message = Text(json?["msg"]) ?? Text(json?["error_description"]) ?? Text(json?["message"])
                    ?? "Something went wrong. Try again.";
                throw new AuthException(code, message, (int)response.StatusCode);
            }
            return json;
        }
    }

    /// <summary>
    /// Only string values count; numbers or objects give null so the next fallback is tried.
    /// </summary>
    private static string? Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
