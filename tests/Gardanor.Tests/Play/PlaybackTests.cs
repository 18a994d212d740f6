// Playing, as far as it runs without Windows, against the stand-in: versions found and ranked,
// the Relay answering the backend, resolve reaching the stream, and the subtitle chosen for the
// account.
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Play;
using Gardanor.Player;

namespace Gardanor.Tests.Play;

public class PlaybackTests
{
    /// <summary>A fresh user with the recommended source add-on, which Play needs.</summary>
    static async Task SignedInWithASourceAsync()
    {
        await TestUser.SignInAsync();
        await new AccountModel(Graph.Api).SetSourceAsync((await Graph.Api.GetRecommendedSource()).Url);
    }

    [Fact]
    public async Task SourceLookup_ranks_the_versions_of_the_users_addon()
    {
        await SignedInWithASourceAsync();
        var reports = new List<SourceLookup.Progress>();

        var list = await SourceLookup.LoadAsync(new SourceTarget(MediaCategory.Movies, 603), Graph.Api, reports.Add);

        Assert.Equal([(1, 1)], reports.Select(r => (r.Done, r.Total)));
        Assert.Equal(Resolution.R4K, list.Sources[0].Resolution);
        Assert.All(list.Sources, s => Assert.Equal("alpha", s.Provider));
    }

    [Fact]
    public async Task SourceLookup_falls_back_when_the_primary_feeds_find_nothing()
    {
        await SignedInWithASourceAsync();
        var reports = new List<SourceLookup.Progress>();

        var list = await SourceLookup.LoadAsync(new SourceTarget(MediaCategory.Shows, 900001, 1, 2), Graph.Api, reports.Add);

        Assert.Equal([(1, 1), (1, 1)], reports.Select(r => (r.Done, r.Total)));
        Assert.Equal("gamma", Assert.Single(list.Sources).Provider);
    }

    [Fact]
    public async Task Relay_answers_the_device_requests_until_resolve_gives_a_ranged_stream()
    {
        await SignedInWithASourceAsync();
        await Graph.Api.LinkDebridAccount(new LinkDebridAccountBody { Token = "a-working-key-of-thirty-characters" }, DebridService.Realdebrid);
        var source = (await SourceLookup.LoadAsync(new SourceTarget(MediaCategory.Movies, 1002), Graph.Api)).Sources.First(s => s.IsInstant);
        // The services' hosts can't be reached from here: the device's calls end at the stand-in,
        // which refuses to tunnel them, and each is answered with status 0 as the Relay does offline.
        var proxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy(StandInServer.Url) { BypassProxyOnLocal = true };
        var sent = new List<int>();

        PlaybackState state;
        try
        {
            state = await Relay.Run(relayed =>
            {
                sent.Add(relayed.Count);
                return Graph.Api.ResolvePlayback(new ResolvePlaybackBody { Service = DebridService.Realdebrid, Magnet = source.Magnet, Relayed = relayed });
            }, s => s.DeviceRequests);
        }
        finally { HttpClient.DefaultProxy = proxy; }

        Assert.Equal([0, 1, 2], sent);
        Assert.Equal(PlaybackStatus.Ready, state.Status);
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, state.StreamUrl) { Headers = { Range = new RangeHeaderValue(100, 199) } };
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal(100, (await response.Content.ReadAsByteArrayAsync()).Length);
    }

    [Fact]
    public async Task SubtitlesModel_turns_on_the_best_subtitle_in_the_account_language()
    {
        await TestUser.SignInAsync();
        // mpv can't start here; a player that was never started takes the subtitle as a no-op.
        var player = (MpvPlayer)RuntimeHelpers.GetUninitializedObject(typeof(MpvPlayer));
        player.Tracks = [];
        var subtitles = new SubtitlesModel(player, Graph.Api, "fr");

        await subtitles.LoadAsync(new PlayTarget(MediaCategory.Shows, 1399, "Show", 1, 2), "Show.tt0001399.S01E02.720p.WEB-DL.x264-GAMMA.mkv");

        Assert.Equal(6, subtitles.Online.Count);
        Assert.Equal("fr", subtitles.Chosen?.Language);
        Assert.True(subtitles.Chosen!.MatchesRelease);
    }
}
