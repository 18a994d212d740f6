/*
 * Lets the streaming service reach Real-Debrid and AllDebrid through this device. Run calls the
 * service, takes the requests it hands back, performs them with CallForApi, and calls again with
 * every answer gathered so far, until no requests remain. CallForApi only sends https requests to
 * the two hosts in Hosts, and it turns network failures and timeouts into a status-0 answer
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Gardanor.Api;

namespace Gardanor.Play;

/// Answers the streaming service's requests for Real-Debrid and AllDebrid using the
/// user's own connection. The only hosts reachable are those two services'.
public static class Relay
{
    static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(15) };

    static readonly HashSet<string> Hosts = new HashSet<string>
    { "api.real-debrid.com", "api.alldebrid.com" };

    /// <summary>
    /// Caps the exchange: after 16 calls that still return requests, Run gives up with an
    /// exception.
    /// </summary>
    const int Rounds = 16;

    public static async Task<T> Run<T>(Func<List<DeviceResponse>, Task<T>> call,
        Func<T, List<DeviceRequest>?> asked)
    {
        // Answers accumulate across rounds, so the third call receives the answers from both
        // earlier rounds, not just the last one.
        var relayed = new List<DeviceResponse>();
        for (var round = 0; round < Rounds; round++)
        {
            var response = await call(relayed);
            var requests = asked(response);
            if (requests is null || requests.Count == 0) return response;
            // All requests of one round go out in parallel, and a refused host throws out of
            // WhenAll, which ends Run.
            var answered = await Task.WhenAll(requests.Select(CallForApi));
            relayed.AddRange(answered);
        }
        throw new HttpRequestException("The streaming service did not answer in time");
    }

    private static async Task<DeviceResponse> CallForApi(DeviceRequest request)
    {
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || !Hosts.Contains(uri.Host))
            throw new HttpRequestException(
                $"Refused to call {uri?.Host ?? "an unknown host"}");

        using var message = new HttpRequestMessage(
            new System.Net.Http.HttpMethod(WireValues.Wire(request.Method)), uri);
        string? contentType = null;
        if (request.Headers is { ValueKind: JsonValueKind.Object } headers)
            foreach (var pair in headers.EnumerateObject())
            {
                var value = pair.Value.ToString();
                // Content-Type is held back for the body's own headers, so it is dropped when the
                // request has no body.
                if (pair.Name.Equals("content-type", StringComparison.OrdinalIgnoreCase)) contentType = value;
                else message.Headers.TryAddWithoutValidation(pair.Name, value);
            }
        if (request.Body is not null)
        {
            message.Content = new StringContent(request.Body, Encoding.UTF8);
            if (contentType is not null)
                message.Content.Headers.ContentType =
                    System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
        }

        try
        {
            using var response = await Http.SendAsync(message);
            return new DeviceResponse
            {
                Id = request.Id,
                Status = (int)response.StatusCode,
                Body = await response.Content.ReadAsStringAsync()
            };
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Status 0 marks that no HTTP reply arrived, including when the 15-second timeout
            // expires.
            return new DeviceResponse { Id = request.Id, Status = 0, Body = "" };
        }
    }
}
