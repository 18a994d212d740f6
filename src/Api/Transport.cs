/*
 * Wraps every backend HTTP call. SendAsync builds the URL from the base address, path and non-null
 * query pairs, and adds Accept and a bearer token fetched fresh for each request. It serializes
 * any body with the shared options and sends through one static HttpClient. Non-success statuses
 * become an ApiException read from the JSON error envelope when one is present. Network failures
 * and timeouts, the token refresh's included, become status 0 with code network. The typed
 * CallAsync decodes the body with the same lenient options and treats a null result as an error.
 */
namespace Gardanor.Api;

using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// One outcome of any call: a value, or an <see cref="ApiException"/>.
/// Throwing — rather than returning a union type in every signature — is how
/// the shell learns "session expired ⇒ back to sign-in" and "database
/// unreachable ⇒ retry" without each caller pattern-matching the same error shape.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// status is the HTTP status, or 0 when no response arrived or the body decoded to null. code
    /// is the envelope's code, network, decode or null.
    /// </summary>
    public ApiException(int status, string code, string message, string reason = null, int? detailStatus = null)
        : base(message)
    {
        Status = status; Code = code; Reason = reason; DetailStatus = detailStatus;
    }

    /// <summary>Machine-readable reason, e.g. PIN_MISMATCH, DEVICE_LIMIT — null when the server sent none.</summary>
    public string Reason { get; }
    /// <summary>HTTP status a reason refines (404 GROUP_NOT_FOUND vs 404 DEVICE_NOT_FOUND).</summary>
    public int? DetailStatus { get; }
    public int Status { get; }
    public string Code { get; }
}

/// <summary>
/// The single code path from a request to a response: the bearer token and
/// the error envelope. Every typed call goes through it, so none of them
/// special-cases HTTP.
///
/// <para>
/// Deliberately takes the token as a delegate rather than a session object: the
/// code that mints tokens owns them, and a type here that stored them could
/// disagree with it.
/// </para>
/// </summary>
public sealed class Transport
{
    // One client for the shell's whole life (connection reuse); per-call
    // HttpClient would open a connection per request.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };

    // Every property is treated as optional, so responses that omit keys
    // deserialize instead of throwing.
    public static readonly JsonSerializerOptions Json = new()
    {
        // Enums travel as their wire strings ([JsonStringEnumMemberName]), as the server speaks them.
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { static info =>
            {
                // Clearing IsRequired on every property also overrides JsonRequired and required
                // members, so a missing key just leaves the default value.
                foreach (var property in info.Properties) property.IsRequired = false;
            }},
        },
    };

    private Uri baseUrl;
    /// <summary>
    /// Invoked once per request, so a refreshed token is picked up without rebuilding the
    /// Transport. A null token sends the request without Authorization.
    /// </summary>
    private Func<CancellationToken, Task<string>> accessToken;

    public Transport(Uri baseUrl, Func<CancellationToken, Task<string>> accessToken)
    {
        this.baseUrl = baseUrl;
        this.accessToken = accessToken;
    }

    /// <summary>
    /// Sends <c>method path?query</c> with the JSON body and returns the decoded
    /// response. <paramref name="query"/> entries that are null are omitted.
    /// </summary>
    public async Task<T> CallAsync<T>(string method, string path,
                                      (string Name, string Value)[] query,
                                      object body, CancellationToken cancel)
    {
        var text = await SendAsync(method, path, query, body, cancel);
        // A body of literal null decodes to null and is reported as a decode error. An empty body
        // throws JsonException instead.
        return JsonSerializer.Deserialize<T>(text, Json)
            ?? throw new ApiException(0, "decode", "Unexpected empty response", null);
    }

    /// <summary>For the calls whose response carries nothing useful.</summary>
    public async Task CallAsync(string method, string path,
                                (string Name, string Value)[] query,
                                object body, CancellationToken cancel) =>
        await SendAsync(method, path, query, body, cancel);

    private async Task<string> SendAsync(string method, string path,
                                         (string Name, string Value)[] query,
                                         object body, CancellationToken cancel)
    {
        var url = new StringBuilder(baseUrl.ToString().TrimEnd('/')).Append(path);
        // first stays true until the first included pair. The first non-null entry gets '?' and
        // later ones get '&', and skipped nulls do not shift this.
        var first = true;
        foreach (var (name, value) in query)
        {
            if (value == null) continue;
            url.Append(first ? '?' : '&').Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
            first = false;
        }

        using var request = new HttpRequestMessage(new HttpMethod(method), url.ToString());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // A token refresh that fails (AuthException, status 0 when the sign-in service can't be
        // reached) fails the call like any other, so callers that carry on offline catch it too.
        string token;
        try { token = await accessToken(cancel); }
        catch (Gardanor.Auth.AuthException failure) { throw new ApiException(failure.Status, failure.Code, failure.Message, null); }
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Serialized by runtime type, so derived or anonymous objects keep all their properties,
        // not just those declared on object.
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json),
                                                Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, cancel);
        }
        catch (HttpRequestException)
        {
            throw new ApiException(0, "network", "Could not reach Gardanor. Check your connection.", null);
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            // HttpClient reports its 120-second timeout as TaskCanceledException. The filter
            // separates that from the caller's own cancellation, which propagates unchanged.
            throw new ApiException(0, "network", "Gardanor took too long to answer.", null);
        }
        using (response)
        {
            // The body is read before the status check so Error can parse the envelope from it.
            var text = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode) throw Error((int)response.StatusCode, text);
            return text;
        }
    }

    // ---- error mapping ----------------------------------------------------

    private static ApiException Error(int status, string text)
    {
        try
        {
            // Expected shape: {"error":{"code","message","details":{"reason","status"}}}. Each
            // inner piece is optional.
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object)
            {
                var code = error.TryGetProperty("code", out var c) ? c.GetString() : null;
                var message = error.TryGetProperty("message", out var m) ? m.GetString() : null;
                var details = error.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object
                    ? d : (JsonElement?)null;
                var reason = details is { } dd && dd.TryGetProperty("reason", out var r) &&
                             r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                // For example, a 404 whose details carry reason GROUP_NOT_FOUND and status 404
                // yields Reason GROUP_NOT_FOUND and DetailStatus 404. A non-string reason or
                // non-number status becomes null.
                int? detailStatus = details is { } ds && ds.TryGetProperty("status", out var s) &&
                                    s.ValueKind == JsonValueKind.Number ? s.GetInt32() : null;
                return new ApiException(status, code, message ?? $"Something went wrong ({status})", reason, detailStatus);
            }
        }
        catch (JsonException) { /* not our envelope — fall through */ }
        // Reached for non-JSON bodies and for JSON without an error object. The message carries
        // only the status, formatted with the invariant culture, for example "Something went wrong
        // (502)".
        return new ApiException(status, null, string.Create(CultureInfo.InvariantCulture, $"Something went wrong ({status})"), null);
    }
}
