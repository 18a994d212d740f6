/*
 * Runs a PKCE authorization-code sign-in. It picks a free loopback port, makes a random verifier
 * and its SHA-256 challenge, starts a TCP listener on that port, and opens the authorize URL in
 * the default browser. The listener answers each incoming HTTP request by hand and ignores
 * anything not aimed at /callback until the callback arrives. From the callback's query it returns
 * the code with the verifier, returns null when there is no code and either no error or
 * access_denied, or throws AuthException for other errors. The listener is stopped on every exit,
 * including cancellation.
 */
namespace Gardanor.Auth;

using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Windows.System;
using Microsoft.UI.Dispatching;

/// <summary>
/// PKCE sign-in through the system browser. Supabase's authorize endpoint sends the
/// browser off to the provider, which bounces back to http://127.0.0.1:{port}/callback,
/// and the listener reads the short-lived authorization code off the query string.
/// This is the loopback redirect pattern for desktop apps (RFC 8252 §7.3).
/// </summary>
public static class OAuthLoopback
{
    /// <summary>
    /// Opens <paramref name="supabase"/>'s authorize URL for <paramref name="provider"/>
    /// in the default browser and returns the authorization code once it comes back.
    /// <paramref name="cancel"/> must cover the whole flow — the browser tab can be closed.
    /// </summary>
    public static async Task<Result> AuthorizeAsync(Uri supabase, string provider, CancellationToken cancel)
    {
        // The port comes from a probe listener that is closed again before the real listener binds
        // it, so the redirect URL can name the port ahead of time.
        var port = FreePort();
        var redirect = $"http://127.0.0.1:{port}/callback";
        // 32 random bytes give a 43-character base64url verifier: 44 base64 characters minus the
        // single '=' pad.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier's ASCII text. Only the challenge
        // goes into the URL; the verifier is returned for the later code exchange.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // Started before the browser opens, so the redirect cannot arrive while nothing is
        // listening.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            // The provider and redirect values are escaped. The challenge needs no escaping
            // because base64url uses only URL-safe characters.
            var url = new Uri(supabase, $"auth/v1/authorize?provider={Uri.EscapeDataString(provider)}" +
                                        $"&redirect_to={Uri.EscapeDataString(redirect)}" +
                                        $"&code_challenge={challenge}&code_challenge_method=s256");
            await Launcher.LaunchUriAsync(url);

            // Each iteration serves exactly one connection. Cancellation ends the loop by throwing
            // from the accept or the read.
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync(cancel);
                await using var stream = client.GetStream();

                var target = await ReadRequestTarget(stream, cancel);

                // Favicon probes and other stray requests: answer and keep waiting
                // rather than treating them as the callback.
                if (target is null || !target.StartsWith("/callback", StringComparison.Ordinal))
                {
                    await Write(stream, "404 Not Found", "");
                    continue;
                }

                // A provider failure (`access_denied`, `server_error`, …) lands on
                // the same path. Surface it instead of waiting out the timeout.
                var query = HttpUtility.ParseQueryString(new Uri("http://127.0.0.1" + target).Query);
                // The target is prefixed with a loopback origin only so Uri can split off the
                // query. For example, /callback?code=abc yields code=abc.
                var code = query["code"];
                var error = query["error_code"] ?? query["error"];
                // Success needs a code and no error at all. When both are present, error_code wins
                // over error.
                var ok = code is not null && error is null;

                // The page is written before the method returns or throws, so the browser tab
                // always shows an outcome.
                await Write(stream, "200 OK", Page(ok));
                BringToFront();

                // There are three outcomes. Success returns the code with the verifier. No error,
                // or access_denied, returns null. Any other error throws AuthException with the
                // provider's description or a generic message.
                return ok
                    ? new Result(code!, verifier)
                    : error == null || error == "access_denied"
                        ? null
                        : throw new AuthException(error,
                            query["error_description"] ?? "Sign-in didn't finish. Try again.");
            }
        }
        finally { listener.Stop(); }
    }

    // Reads until the end of the request headers (at most 8 KB) and returns the
    // request target from the request line.
    private static async Task<string> ReadRequestTarget(NetworkStream stream, CancellationToken cancel)
    {
        // Headers beyond 8 KB are cut off; only the request line is used.
        var buffer = new byte[8192];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancel);
            // A closed connection stops reading, and whatever arrived is still parsed.
            if (read == 0) break;
            length += read;
            // The blank line that ends the headers stops the loop, so a request body is never
            // read.
            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n")) break;
        }
        // For "GET /callback?code=x HTTP/1.1" the second space-separated piece is
        // /callback?code=x. A request line without a space yields null, which the caller answers
        // with 404.
        var line = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n")[0].Split(' ');
        return line.Length >= 2 ? line[1] : null;
    }

    private static async Task Write(NetworkStream stream, string status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        // Content-Length counts the body's UTF-8 bytes, not its characters. Connection: close
        // matches the caller disposing the socket after this one response.
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(body);
    }

    // Inline, same-origin, read once — no fetch for a strict default-src CSP to refuse.
    private static string Page(bool ok) => """
        <!doctype html><meta charset="utf-8"><title>Gardanor</title>
        <body style="margin:0;height:100vh;display:grid;place-items:center;background:#0e0f11;color:#ececee;font:15px system-ui,Segoe UI,sans-serif">
        <p>{msg}</p><script>setTimeout(() => window.close(), 300)</script>
        """.Replace("{msg}", ok
            ? "You're signed in. You can close this tab and go back to Gardanor."
            : "Sign-in didn't finish. Go back to Gardanor and try again.");

    // The system browser owns the foreground right now; without this the sign-in
    // window stays behind it until the user alt-tabs.
    private static void BringToFront() => App.OnUi(() => App.Window?.Bring());

    /// <summary>
    /// Binding port 0 lets the OS choose an unused loopback port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Base64url as in RFC 4648: padding removed, and + and / replaced by - and _.
    /// </summary>
    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <param name="Code">Short-lived; exchanges within seconds, never stored.</param>
    /// <param name="Verifier">Proves the same application that started the flow finished it.</param>
    public sealed record Result(string Code, string Verifier);
}
