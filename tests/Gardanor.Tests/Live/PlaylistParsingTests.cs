// M3U playlists, Xtream links, XMLTV guides and guide matching: what Live TV reads from a provider;
// and the rules that turn a playlist's entries into stations and find them.
using System.IO.Compression;
using System.Text;
using Gardanor.Live;

namespace Gardanor.Tests.Live;

/// <summary>
/// Tests of the offline parsing pieces: each one feeds text or a temporary file straight into the
/// parser, the guide matcher or the XMLTV reader, with no server involved.
/// </summary>
public class PlaylistParsingTests
{
    [Fact]
    public void M3uGivesNamesGroupsLogosNumbersAndTheGuide()
    {
        // The header lists two guide URLs separated by a comma, and the lines mix CRLF and LF
        // endings. The first tvg-name holds a comma inside its quotes, so the display name must be
        // taken from after the attributes. One URL line has no #EXTINF before it, and the last
        // entry repeats the second entry exactly.
        var text = "#EXTM3U url-tvg=\"http://guide.test/a.xml,http://guide.test/b.xml\"\r\n"
            + "#EXTINF:-1 tvg-id=\"news.uk\" tvg-chno=\"7\" tvg-logo=\"https://img.test/n.png\" group-title=\"News\" tvg-name=\"A, B\",News 24 HD\r\n"
            + "http://stream.test/news\r\n"
            + "#EXTINF:-1 tvg-logo=\"javascript:x\",Film One\n#EXTGRP:Movies\nhttp://stream.test/film\n"
            + "http://stream.test/orphan\n"
            + "#EXTINF:-1,Film One\n#EXTGRP:Movies\nhttp://stream.test/film\n";

        var parsed = LivePlaylistParser.ParseM3u(text);

        // Only the first of the comma-separated guide URLs is kept.
        Assert.Equal("http://guide.test/a.xml", parsed.GuideUrl);
        // There are three entries: news, film and the repeated film. The URL line without #EXTINF
        // gives no entry, and the repeat is not folded into the earlier film.
        Assert.Equal(3, parsed.Entries.Count);
        var news = parsed.Entries[0];
        // The display name is "News 24 HD", not the quoted "A, B". The channel number is read from
        // tvg-chno as the integer 7.
        Assert.Equal(("News 24 HD", "News", 7, "https://img.test/n.png", "news.uk"), (news.Name, news.Group, news.Number, news.Logo, news.GuideId));
        Assert.Equal("http://stream.test/news", news.StreamUrl);
        // A logo with a javascript: scheme comes back as null instead of being kept.
        Assert.Null(parsed.Entries[1].Logo);
        // With no group-title attribute, the group comes from the #EXTGRP line that follows the
        // #EXTINF.
        Assert.Equal("Movies", parsed.Entries[1].Group);
        // The same name and URL twice still gives two channels with their own ids.
        Assert.NotEqual(parsed.Entries[1].Id, parsed.Entries[2].Id);
        // A channel's id is ChannelId of its name and stream URL joined by a newline, at least for
        // the first time that pair appears.
        Assert.Equal(LivePlaylistParser.ChannelId("News 24 HD\nhttp://stream.test/news"), news.Id);
    }

    [Fact]
    public void QualityTagsAndBracketsDropOutOfChannelNames()
    {
        // Normalising lowercases the name, removes the spaces, drops quality tags such as HD, FHD
        // and [1080p], and drops bracketed parts such as (UK).
        Assert.Equal("bbcone", LivePlaylistParser.NormalizeChannelName("BBC One HD (UK)"));
        Assert.Equal("sportone", LivePlaylistParser.NormalizeChannelName("Sport One [1080p] FHD"));
    }

    /// <summary>
    /// get.php and player_api.php links that carry both a username and a password give a login. The
    /// server part keeps the scheme, host and port, and the password is percent-decoded, so p%40ss
    /// becomes p@ss. Any other path, or a missing password, gives null.
    /// </summary>
    [Theory]
    [InlineData("http://tv.test:8080/get.php?username=ann&password=p%40ss&type=m3u", "http://tv.test:8080", "ann", "p@ss")]
    [InlineData("https://tv.test/player_api.php?username=a&password=b", "https://tv.test", "a", "b")]
    [InlineData("http://tv.test/list.m3u?username=a&password=b", null, null, null)]
    [InlineData("http://tv.test/get.php?username=a", null, null, null)]
    public void XtreamLinksAreRecognised(string link, string? server, string? user, string? password)
    {
        var login = LivePlaylistParser.XtreamFromUrl(link);
        Assert.Equal(server, login?.Server);
        Assert.Equal(user, login?.Username);
        Assert.Equal(password, login?.Password);
    }

    [Fact]
    public void XmltvTimesReadTheirOffset()
    {
        // 12:30 at +0200 is 10:30 UTC.
        Assert.Equal(new DateTimeOffset(2024, 1, 1, 10, 30, 0, TimeSpan.Zero), LivePlaylistParser.XmltvTime("20240101123000 +0200"));
        // The twelve-digit form has no seconds and no offset, and it is read as UTC.
        Assert.Equal(new DateTimeOffset(2024, 1, 1, 12, 30, 0, TimeSpan.Zero), LivePlaylistParser.XmltvTime("202401011230"));
        // Month 13 is rejected with null instead of throwing.
        Assert.Null(LivePlaylistParser.XmltvTime("20241301123000"));
        Assert.Null(LivePlaylistParser.XmltvTime("2024"));
    }

    [Fact]
    public void GuideMatcherClaimsEachEntryOnceByIdThenName()
    {
        var entries = new[]
        {
            new PlaylistEntry("1", "BBC One HD", null, null, null, "u1", "BBC1.uk@SD"),
            new PlaylistEntry("2", "BBC One", null, null, null, "u2", null),
            new PlaylistEntry("3", "Film Four", null, null, null, "u3", null),
        };
        var matcher = new GuideMatcher(entries);

        // This first announcement claims entries 1 and 2. Entry 2 matches by its name, and entry 1
        // carries a guide id that differs from bbc1.uk only in case and its @SD suffix.
        matcher.OnChannel("bbc1.uk", ["BBC One"]);
        // Both BBC One entries are already claimed, so this second channel with the same display
        // name gets nothing.
        matcher.OnChannel("other.uk", ["BBC One"]);

        // Channel lookups ignore case, since BBC1.UK finds what bbc1.uk claimed.
        Assert.Equal(["1", "2"], matcher.ChannelsOf("BBC1.UK"));
        Assert.False(matcher.Wants("other.uk"));
        // Entry 3 is unclaimed, but no channel film4 was ever announced, so nothing wants it.
        Assert.False(matcher.Wants("film4"));
    }

    /// <summary>
    /// Only the first of the four programmes should be kept. The second starts outside the window
    /// set in the test below, the third belongs to a channel no playlist entry matches, and the
    /// fourth has no title or other content.
    /// </summary>
    static readonly string Guide = """
        <?xml version="1.0"?><tv>
        <channel id="news.uk"><display-name>News 24</display-name></channel>
        <channel id="film.uk"><display-name>Film One</display-name></channel>
        <programme channel="news.uk" start="20240101100000 +0000" stop="20240101110000 +0000"><title>Morning &amp; More</title><desc><![CDATA[Headlines]]></desc></programme>
        <programme channel="news.uk" start="20240102100000 +0000" stop="20240102110000 +0000"><title>Too late</title></programme>
        <programme channel="film.uk" start="20240101100000 +0000" stop="20240101110000 +0000"><title>Not in the playlist</title></programme>
        <programme channel="news.uk" start="20240101110000 +0000" stop="20240101120000 +0000"/>
        </tv>
        """;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void XmltvReaderKeepsMatchedChannelsInTheWindow(bool gzip)
    {
        var file = Path.GetTempFileName();
        try
        {
            var bytes = Encoding.UTF8.GetBytes(Guide);
            // Both cases make the same Read call, so the reader must detect gzip input by itself.
            // The using declarations dispose the zip stream when this block ends, which flushes
            // the compressed data before the file is read.
            if (gzip)
            {
                using var output = File.Create(file);
                using var zip = new GZipStream(output, CompressionLevel.Fastest);
                zip.Write(bytes);
            }
            else File.WriteAllBytes(file, bytes);
            // The single entry "News 24 HD" normalises to the same name as the guide's "News 24",
            // so it claims news.uk.
            var matcher = new GuideMatcher([new PlaylistEntry("n", "News 24 HD", null, null, null, "u", null)]);
            var found = new List<(string Channel, LiveProgramme Show)>();

            XmltvReader.Read(file, new XmltvReader.Options(
                new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 1, 1, 23, 0, 0, TimeSpan.Zero),
                matcher, (channel, show) => found.Add((channel, show))));

            var (channel, show) = Assert.Single(found);
            Assert.Equal("news.uk", channel);
            // The &amp; entity is decoded, and the description is read out of its CDATA section.
            Assert.Equal(("Morning & More", "Headlines"), (show.Title, show.Description));
            // Reading the guide also leaves news.uk claimed in the matcher, which the caller can
            // then use to map programmes to entries.
            Assert.Equal(["n"], matcher.ChannelsOf(channel));
        }
        finally { File.Delete(file); }
    }
}

public class StationsTests
{
    /// <summary>
    /// Build adds the #EXTM3U header, so each test passes only the entry lines.
    /// </summary>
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

        // The two "UK: BBC One" entries merge into one station with their prefix and tags removed.
        // The untagged BBC One at the end stays a separate station.
        Assert.Equal(["BBC One", "France 24 Sport Live", "Kino", "PPV 01: Title Fight", "PPV 02", "BBC One"], stations.Select(s => s.Name));
        // A version's label is the tag text taken off its name, with brackets removed: "[1080p]
        // 50fps" becomes "1080p 50fps".
        Assert.Equal(["HD", "1080p 50fps"], stations[0].Versions.Select(v => v.Label));
        // The country comes from the name, else the group, else the guide id; none is none.
        Assert.Equal(["UK", "FR", "DE", null, null, null], stations.Select(s => s.Country));
        // The group decides the kind before the name does.
        Assert.Equal([LiveKind.General, LiveKind.News, LiveKind.Movies, LiveKind.Events, LiveKind.Events, LiveKind.General], stations.Select(s => s.Kind));
        // Only PPV 02 is an empty event: it sits in Events with nothing after its number, while
        // PPV 01 has a title.
        Assert.Equal([false, false, false, false, true, false], stations.Select(s => s.EmptyEvent));
        // A version whose name carried no tag is labelled "Standard".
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
        // The set holds DE and UK, the two countries taken from the name prefixes.
        var countries = stations.Select(s => s.Country!).ToHashSet();
        // This stands for what is on now: Film Four is showing "Sky High", so a query can match it
        // through its programme.
        string? Title(Station s) => s.Name == "Film Four" ? "Sky High" : null;
        // The two predicates mark Sky Arts as a favourite and Sky News as watched; chosen holds
        // the countries to favour.
        List<string> Find(string text, params string[] chosen) => Stations.Search(stations, Stations.ParseQuery(text, countries), chosen.ToHashSet(),
            s => s.Name == "Sky Arts", s => s.Name == "Sky News", Title).Select(s => s.Name).ToList();

        // The order is the favourite, then the watched station, then Sky Cinema because DE is
        // chosen, then Sky Atlantic. Film Four comes last because it matches only through its
        // programme title.
        Assert.Equal(["Sky Arts", "Sky News", "Sky Cinema", "Sky Atlantic", "Film Four"], Find("sky", "DE"));
        // A country named in the query narrows to it; it is not looked for as a word.
        Assert.Equal(["Sky Cinema"], Find("de sky"));
        // "high" appears in no station name, so only the programme title finds Film Four.
        Assert.Equal(["Film Four"], Find("high"));
        // A query of only spaces returns nothing rather than every station.
        Assert.Empty(Find("  "));
        // Only the first country named narrows; a second is looked for as a word.
        var query = Stations.ParseQuery("DE sky uk", countries);
        // Country names are matched without regard to case ("de" also narrows, as shown above),
        // and the country is returned in its stored form.
        Assert.Equal("DE", query.Country);
        Assert.Equal(["sky", "uk"], query.Words);
    }
}
