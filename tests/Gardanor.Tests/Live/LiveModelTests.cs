// Live TV as the page drives it, against the stand-in's playlists, Xtream portal and XMLTV guide:
// adding by link, file and login and the refusals, opening into stations, search, both guides,
// favourites, zapping and removing.
using Gardanor.Api;
using Gardanor.Data;
using Gardanor.Live;
using Gardanor.Play;

using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Live;

public class LiveModelTests
{
    private static string Link(string path) => new Uri(StandInServer.Url, path).ToString();

    /// <summary>A fresh user's Live TV and player, as the signed-in app builds them.</summary>
    private static async Task<(LiveModel Live, GardanorApi Api, ToastCenter Toasts, PlayController Player)> SignedInAsync()
    {
        await TestUser.SignInAsync();
        var user = new Graph.User();
        return (user.Live, Graph.Api, Graph.Toasts, user.Player);
    }

    [Fact]
    public async Task ALinkOpensIntoStationsWithVersionsCountriesKindsSearchAndItsGuide()
    {
        var (live, _, _, _) = await SignedInAsync();

        Assert.Null(await live.AddAsync(new LiveReader.Input.Link(Link("live/playlist.m3u")), null, null));

        Assert.IsType<LiveModel.LoadStatus.Ready>(live.Status);
        Assert.Equal((LivePlaylistKind.M3u, 9, true), (live.Playlist!.Kind, live.Playlist.ChannelCount, live.Playlist.HasGuide));
        Assert.Equal(["BBC One", "Sky Sports Main Event", "France 24", "Kino Klassik", "Cartoon Club", "PPV 01: Title Fight Night", "PPV 02"], live.Stations.Select(s => s.Name));
        var sky = live.Stations[1];
        Assert.Equal(["FHD", "HD 50fps"], sky.Versions.Select(v => v.Label));
        Assert.Equal(["UK", "FR", "DE", "US"], live.AllCountries.Select(c => c.Country));
        live.EveryCountry = true;
        Assert.Equal([(LiveKind.General, 1), (LiveKind.News, 1), (LiveKind.Sport, 1), (LiveKind.Events, 1), (LiveKind.Movies, 1), (LiveKind.Kids, 1)], live.KindCounts());
        Assert.Equal(1, live.Browse(LiveKind.Events, null).EmptyEvents);

        live.Query = "uk sky";
        Assert.Equal([sky], live.Results);

        // The playlist names its XMLTV guide; it arrives after the channels.
        await Until(() => live.Guide.Count > 0);
        var bbc = live.OnNow(live.Stations[0]);
        Assert.Equal(("BBC One HD Live", "BBC One HD Part 2"), (bbc.Now?.Title, bbc.Next.FirstOrDefault()?.Title));
        // Sport began ten minutes ago and counts as just started; the film began forty minutes ago.
        live.SetCountries(["UK", "DE"]);
        Assert.Equal([(sky.Name, "Sky Sports Main Event FHD Live")], live.JustStarted.Select(p => (p.Station.Name, p.Programme.Title)));
    }

    [Fact]
    public async Task AFileAndAnXtreamLoginAddPlaylistsOfTheirKind()
    {
        var (live, _, _, _) = await SignedInAsync();

        Assert.Null(await live.AddAsync(new LiveReader.Input.File("#EXTM3U\n#EXTINF:-1 group-title=\"News\",Town News\nhttp://s.test/1\n"), Link("live/guide.xml"), "Kitchen"));
        Assert.Equal(("Kitchen", LivePlaylistKind.File, 1, true), (live.Playlist!.Name, live.Playlist.Kind, live.Playlist.ChannelCount, live.Playlist.HasGuide));

        Assert.Null(await live.AddAsync(new LiveReader.Input.Login(StandInServer.Url.Authority, "viewer", "secret"), null, null));
        Assert.Equal(2, live.Playlists.Count);
        Assert.Equal((LivePlaylistKind.Xtream, 9), (live.Playlist!.Kind, live.Playlist.ChannelCount));
        Assert.True(DateTimeOffset.Parse(live.Playlist.ExpiresAt!) > DateTimeOffset.Now);
        Assert.Equal(Link("live/viewer/secret/100.m3u8"), live.Stations[0].Versions[0].Entry.StreamUrl);
    }

    [Theory]
    [InlineData("lapsed", "secret", null)]
    [InlineData("viewer", "wrong", null)]
    [InlineData(null, null, "live/empty.m3u")]
    public async Task RefusedSourcesSayWhyAndAddNothing(string? user, string? password, string? link)
    {
        var (live, _, _, _) = await SignedInAsync();
        LiveReader.Input input = link is null ? new LiveReader.Input.Login(StandInServer.Url.Authority, user!, password!) : new LiveReader.Input.Link(Link(link));

        var said = await live.AddAsync(input, null, null);

        Assert.Equal((user, password) switch
        {
            ("lapsed", _) => LiveReader.Problem.Expired.Message,
            ("viewer", _) => LiveReader.Problem.WrongLogin.Message,
            _ => LiveReader.Problem.NoChannels.Message,
        }, said);
        Assert.Empty(live.Playlists);
    }

    [Fact]
    public async Task AWholePortalPastTheGuideLimitAsksEachShownChannelsGuide()
    {
        var (live, _, _, _) = await SignedInAsync();
        Assert.Null(await live.AddAsync(new LiveReader.Input.Login(StandInServer.Url.Authority, "crowd", "secret"), null, null));

        var bbc = live.Stations.First(s => s.Name == "BBC One");
        live.Select(bbc);

        await Until(() => live.OnNow(bbc).Now is not null);
        Assert.Equal("BBC One HD Live", live.OnNow(bbc).Now!.Title);
        Assert.Equal(3, live.OnNow(bbc).Next.Count);
        // Only the channels on screen were asked for, never all three thousand.
        Assert.True(live.Guide.Count <= 2);
    }

    [Fact]
    public async Task AFavouriteIsSavedAndPutBackWhenTheBackendRefuses()
    {
        var (live, api, toasts, _) = await SignedInAsync();
        // A refusal shows a toast, whose timer continues on the caller's context as on the UI thread.
        UiContext.Install();
        await live.AddAsync(new LiveReader.Input.Link(Link("live/playlist.m3u")), null, null);
        var (bbc, sky) = (live.Stations[0], live.Stations[1]);

        live.ToggleFavorite(bbc);
        Assert.True(live.IsFavorite(bbc));
        var saved = new List<LiveChannelMark>();
        await Until(async () => (saved = await api.ListLiveMarks(live.PlaylistId!)).Count > 0);
        Assert.Equal([(bbc.Versions[0].Entry.Id, true)], saved.Select(m => (m.ChannelId, m.Favorite)));

        // The playlist goes away behind the page's back, so the next answer is a refusal.
        await api.RemoveLivePlaylist(live.PlaylistId!);
        live.ToggleFavorite(sky);
        Assert.True(live.IsFavorite(sky));
        // The mark is put back before the toast shows, so the toast is what to wait for.
        await Until(() => toasts.Current?.Message == "Could not save the favorite");
        Assert.False(live.IsFavorite(sky));
        Assert.True(live.IsFavorite(bbc));
    }

    [Fact]
    public async Task ZappingWrapsThroughTheListAndPlaysEachStation()
    {
        var (live, _, _, player) = await SignedInAsync();
        await live.AddAsync(new LiveReader.Input.Link(Link("live/playlist.m3u")), null, null);
        live.EveryCountry = true;
        var list = live.Browse(null, null).Stations;
        // The session starts, then mpv (Windows only) can't: what counts here is what was played.
        void Zap(int delta) => Assert.Throws<PlatformNotSupportedException>(() => live.Zap(list, delta, player));

        live.Select(list[4]);
        Zap(1);
        Assert.Equal((list[5].Key, list[5].Name), (live.SelectedKey, player.Current?.Target.Title));
        Zap(1);
        Assert.Equal(list[0].Key, live.SelectedKey);
        // From outside the list (the empty event slot is hidden), down starts at the top and up at the bottom.
        live.Select(live.Stations[^1]);
        Zap(-1);
        Assert.Equal((list[5].Key, list[5].Name), (live.SelectedKey, player.Current?.Target.Title));
    }

    [Fact]
    public async Task RemovingThePlaylistOpenOpensTheNextAndTheLastLeavesNothing()
    {
        var (live, api, _, _) = await SignedInAsync();
        await live.AddAsync(new LiveReader.Input.Link(Link("live/playlist.m3u")), null, "Link");
        await live.AddAsync(new LiveReader.Input.File("#EXTM3U\n#EXTINF:-1,Town News\nhttp://s.test/1\n"), null, "File");

        await live.RemoveAsync(live.Playlist!);
        Assert.Equal(("Link", 7), (live.Playlist?.Name, live.Stations.Count));

        await live.RemoveAsync(live.Playlist!);
        Assert.Equal((0, null, 0), (live.Playlists.Count, live.PlaylistId, live.Stations.Count));
        Assert.Empty(await api.ListLivePlaylists());
    }
}
