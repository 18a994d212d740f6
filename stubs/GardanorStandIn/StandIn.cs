/*
 * A stand-in for the Gardanor backend (/v1) and its Supabase-style sign-in service (/auth/v1), which
 * can't be had here. One minimal API serves both; every answer is computed from the request and from
 * per-user state held in memory. Each area of routes lives in its own file and is mapped here.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GardanorStandIn;

public static class StandIn
{
    /// <summary>The app with every area's routes mapped; the caller runs or starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole();
        var app = builder.Build();
        // Backend routes answer only a signed-in user; each area reads it with UserOf.
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            UserOf(context.HttpContext.Request) == null
                ? Error(401, "unauthorized", "Sign in again")
                : await next(context));
        // Each area's route file adds its Map call here.
        Auth.Map(app);
        Account.Map(v1, app);
        Library.Map(v1);
        Catalog.Map(v1, app);
        Local.Map(v1, app);
        Playback.Map(v1, app);
        Live.Map(v1); Live.Map(app);
        Adult.Map(v1, app);
        return app;
    }

    /// <summary>The JSON the client speaks: camelCase names, nulls left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>A JSON reply in the client's form.</summary>
    public static IResult Reply(object value, int status = 200) => Results.Json(value, Json, statusCode: status);

    /// <summary>The backend's error envelope: {"error":{"code","message","details":{"reason","status"}}}.</summary>
    public static IResult Error(int status, string code, string message, string reason = null) =>
        Results.Json(new { error = new { code, message, details = reason == null ? null : new { reason, status } } }, Json, statusCode: status);

    /// <summary>The request's body as a JSON object, empty when it has none.</summary>
    public static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        if (request.ContentLength is null or 0 && !request.Headers.ContainsKey("Transfer-Encoding")) return new JsonObject();
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Access tokens are "user id.random": the backend takes the user from the bearer token, as long
    /// as the sign-in side issued it and it has not been revoked.
    /// </summary>
    public static readonly ConcurrentDictionary<string, string> AccessTokens = new();

    /// <summary>The signed-in user's id, or null when the bearer token is missing, unknown or expired.</summary>
    public static string UserOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return AccessTokens.TryGetValue(header[7..], out var user) && !Auth.Expired(header[7..]) ? user : null;
    }

    /// <summary>Per-user state of one area, made on first use.</summary>
    public static T For<T>(this ConcurrentDictionary<string, T> store, string user) where T : new() =>
        store.GetOrAdd(user, _ => new T());
}
