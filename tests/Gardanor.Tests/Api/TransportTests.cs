// The API client's one path to the backend: URLs, bearer tokens, the error envelope, and enums as
// the server's strings.
using System.Text.Json;
using Gardanor.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Gardanor.Tests.Api;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own server on a loopback port
/// and exercises Transport over real HTTP against these fixed routes.
/// </summary>
public sealed class TransportTests : IAsyncLifetime
{
    WebApplication server = null!;
    Uri url = null!;

    public async Task InitializeAsync()
    {
        server = WebApplication.CreateBuilder().Build();
        // Port 0 lets the OS pick a free port; the address actually bound is read back once the
        // server has started.
        server.Urls.Add("http://127.0.0.1:0");
        // Echoes the query string and Authorization header exactly as they arrived, so a test sees
        // what Transport sent.
        server.MapGet("/echo", (HttpRequest r) => Results.Json(new { query = r.QueryString.Value, auth = r.Headers.Authorization.ToString() }));
        // The backend's error envelope on a 409, with an inner details status of 403 that differs
        // from the HTTP status, so the two can be told apart.
        server.MapGet("/envelope", () => Results.Json(new { error = new { code = "debrid_relink", message = "Reconnect", details = new { reason = "expired", status = 403 } } }, statusCode: 409));
        // An error status with a body that isn't JSON, so the message has to be built from the
        // status alone.
        server.MapGet("/html", () => Results.Content("<html>bad gateway</html>", "text/html", statusCode: 502));
        await server.StartAsync();
        // The addresses feature holds the real port only after StartAsync; the first entry is the
        // loopback URL added above.
        url = new Uri(server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
    }

    public Task DisposeAsync() => server.DisposeAsync().AsTask();

    [Fact]
    public async Task QueryLeavesOutNullsAndEscapesAndEachRequestAsksForAFreshToken()
    {
        var asked = 0;
        // Each call of the token callback bumps the counter, so the two requests carry different
        // tokens only if Transport asks afresh for each one.
        var transport = new Transport(url, _ => Task.FromResult($"token-{++asked}"));

        var first = await transport.CallAsync<JsonElement>("GET", "/echo", [("q", "a b&c"), ("skip", null!), ("page", "2")], null!, default);
        var second = await transport.CallAsync<JsonElement>("GET", "/echo", [], null!, default);

        // The null-valued pair is dropped, the space becomes %20, and & becomes %26 so it can't
        // start another parameter.
        Assert.Equal("?q=a%20b%26c&page=2", first.GetProperty("query").GetString());
        Assert.Equal("Bearer token-1", first.GetProperty("auth").GetString());
        Assert.Equal("Bearer token-2", second.GetProperty("auth").GetString());
    }

    [Fact]
    public async Task FailuresBecomeApiExceptions()
    {
        var transport = new Transport(url, _ => Task.FromResult<string>(null!));

        var envelope = await Assert.ThrowsAsync<ApiException>(() => transport.CallAsync("GET", "/envelope", [], null!, default));
        Assert.Equal((409, "debrid_relink", "Reconnect", "expired", 403), (envelope.Status, envelope.Code, envelope.Message, envelope.Reason, envelope.DetailStatus));

        var html = await Assert.ThrowsAsync<ApiException>(() => transport.CallAsync("GET", "/html", [], null!, default));
        Assert.Equal((502, null, "Something went wrong (502)"), (html.Status, html.Code, html.Message));

        // Loopback port 1 normally refuses the connection, a failure with no HTTP status, which
        // comes out as status 0 and code "network".
        var closed = new Transport(new Uri("http://127.0.0.1:1"), _ => Task.FromResult<string>(null!));
        var network = await Assert.ThrowsAsync<ApiException>(() => closed.CallAsync("GET", "/echo", [], null!, default));
        Assert.Equal((0, "network"), (network.Status, network.Code));

        // Offline with a stale token, the refresh fails before the request is sent.
        var offline = new Transport(url, _ => Task.FromException<string>(new Gardanor.Auth.AuthException("network", "Can't reach Gardanor right now.", 0)));
        var refresh = await Assert.ThrowsAsync<ApiException>(() => offline.CallAsync("GET", "/echo", [], null!, default));
        Assert.Equal((0, "network"), (refresh.Status, refresh.Code));
    }

    [Fact]
    public void EnumsTravelAsTheServersStrings()
    {
        // Strings such as "4K", "DV HDR" and "WEB-DL" can't be C# identifiers, so Transport.Json
        // has to map them to the enum members checked below.
        var json = """
            {"id":"s1","provider":"p","title":"Film","quality":"4K","sizeLabel":"20 GB","seeders":3,"infoHash":null,
             "fileIndex":null,"fileName":null,"magnet":null,"cachedOn":["realdebrid","torbox"],"resolution":"4K",
             "hdr":"DV HDR","audio":null,"audioCodec":"eac3","audioSupported":true,"languages":null,"tracks":null,
             "languageMatch":null,"codec":"HEVC","sourceClass":"WEB-DL","group":null,"sizeBytes":null}
            """;

        var source = JsonSerializer.Deserialize<StreamSource>(json, Transport.Json)!;

        Assert.Equal([DebridService.Realdebrid, DebridService.Torbox], source.CachedOn);
        Assert.Equal((Resolution.R4K, DynamicRange.DVHDR, SourceClass.WEBDL, AudioCodec.Eac3), (source.Resolution, source.Hdr, source.SourceClass, source.AudioCodec));
        // Writing the source back shows the mapping works both ways, giving the server's spellings
        // rather than the enum member names.
        var written = JsonSerializer.Serialize(source, Transport.Json);
        Assert.Contains("\"resolution\":\"4K\"", written);
        Assert.Contains("\"hdr\":\"DV HDR\"", written);
        Assert.Contains("\"cachedOn\":[\"realdebrid\",\"torbox\"]", written);
    }
}
