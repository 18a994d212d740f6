// Live TV as the page drives it: the rules that turn a playlist's entries into stations and find them.
using Gardanor.Live;

namespace Gardanor.Tests.Live;

public class StationsTests
{
    private static List<Station> Build(string m3u) => Stations.Build(LivePlaylistParser.ParseM3u("#EXTM3U\n" + m3u).Entries);

    [Fact]
    public void EntriesOfOneChannelBecomeVersionsWithCountryKindAndEmptyEvents()
    {
        var stations = Build(
            "#EXTINF:-1 group-title=\"UK | General\",UK: BBC One HD\nhttp://s.test/1\n"
            + "#EXTINF:-1 group-title=\"UK | General\",UK: BBC One [1080p] 50fps\nhttp://s.test/2\n"
            + "#EXTINF:-1 group-title=\"FR | News\",France 24 Sport Live\nhttp://s.test/3\n"
            + "#EXTINF:-1 tvg-id=\"kino.de\" group-title=\"Movies\",Kino\nhttp://s.test/4\n"
            + "#EXTINF:-1 group-title=\"Events\",PPV 01: Title Fight\nhttp://s.test/5\n"
            + "#EXTINF:-1 group-title=\"Events\",PPV 02\nhttp://s.test/6\n"
            + "#EXTINF:-1,BBC One\nhttp://s.test/7\n");

        Assert.Equal(["BBC One", "France 24 Sport Live", "Kino", "PPV 01: Title Fight", "PPV 02", "BBC One"], stations.Select(s => s.Name));
        Assert.Equal(["HD", "1080p 50fps"], stations[0].Versions.Select(v => v.Label));
        // The country comes from the name, else the group, else the guide id; none is none.
        Assert.Equal(["UK", "FR", "DE", null, null, null], stations.Select(s => s.Country));
        // The group decides the kind before the name does.
        Assert.Equal([LiveKind.General, LiveKind.News, LiveKind.Movies, LiveKind.Events, LiveKind.Events, LiveKind.General], stations.Select(s => s.Kind));
        Assert.Equal([false, false, false, false, true, false], stations.Select(s => s.EmptyEvent));
        Assert.Equal("Standard", stations[^1].Versions[0].Label);
    }

    [Fact]
    public void SearchPutsNameMatchesFavouritesWatchedAndChosenCountriesFirst()
    {
        var stations = Build(
            "#EXTINF:-1,DE: Sky Cinema\nhttp://s.test/1\n"
            + "#EXTINF:-1,UK: Sky Atlantic\nhttp://s.test/2\n"
            + "#EXTINF:-1,UK: Sky News\nhttp://s.test/3\n"
            + "#EXTINF:-1,UK: Film Four\nhttp://s.test/4\n"
            + "#EXTINF:-1,UK: Sky Arts\nhttp://s.test/5\n");
        var countries = stations.Select(s => s.Country!).ToHashSet();
        string? Title(Station s) => s.Name == "Film Four" ? "Sky High" : null;
        List<string> Find(string text, params string[] chosen) => Stations.Search(stations, Stations.ParseQuery(text, countries), chosen.ToHashSet(),
            s => s.Name == "Sky Arts", s => s.Name == "Sky News", Title).Select(s => s.Name).ToList();

        Assert.Equal(["Sky Arts", "Sky News", "Sky Cinema", "Sky Atlantic", "Film Four"], Find("sky", "DE"));
        // A country named in the query narrows to it; it is not looked for as a word.
        Assert.Equal(["Sky Cinema"], Find("de sky"));
        Assert.Equal(["Film Four"], Find("high"));
        Assert.Empty(Find("  "));
        // Only the first country named narrows; a second is looked for as a word.
        var query = Stations.ParseQuery("DE sky uk", countries);
        Assert.Equal("DE", query.Country);
        Assert.Equal(["sky", "uk"], query.Words);
    }
}
