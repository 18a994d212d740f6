// A .torrent file turned into the magnet link that Your files adds.
using System.Security.Cryptography;
using System.Text;
using Gardanor.Local;

namespace Gardanor.Tests.Local;

public class TorrentMagnetTests
{
    [Fact]
    public void TorrentGivesItsInfoHashNameAndTracker()
    {
        // The info dictionary is kept as its own string so its SHA-1 is taken over exactly the
        // bencoded bytes placed under the info key, which is what the btih in the magnet must
        // equal.
        var info = "d6:lengthi42e4:name10:My Film.mk12:piece lengthi16384ee";
        var torrent = Encoding.UTF8.GetBytes($"d8:announce19:udp://tracker.test/4:info{info}e");
        var hash = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(info)));

        // The lowercase hex hash becomes xt, the space in the name becomes %20, and the tracker's
        // colon and slashes are percent-encoded in tr.
        Assert.Equal($"magnet:?xt=urn:btih:{hash}&dn=My%20Film.mk&tr=udp%3A%2F%2Ftracker.test%2F", TorrentMagnet.From(torrent));
    }

    /// <summary>
    /// The three inputs are a dictionary with no info, a name declared as 99 bytes that ends after
    /// five, and plain text.
    /// </summary>
    [Theory]
    [InlineData("d8:announce3:abce")]
    [InlineData("d4:infod4:name99:shorte")]
    [InlineData("not a torrent")]
    public void AnythingElseGivesNull(string text) => Assert.Null(TorrentMagnet.From(Encoding.UTF8.GetBytes(text)));
}
