/*
 * Checks whether pasted text is a single source address and derives a display name for a source
 * from its address. The link pattern checks shape only, and Name parses the address to take its
 * host.
 */
using System;
using System.Text.RegularExpressions;

namespace Gardanor.Data;

/// <summary>
/// Adding a source by pasting its address.
///
/// Recognised by shape: the whole text has to be one address, with no whitespace in it.
/// </summary>
public static partial class SourceAddon
{
    [GeneratedRegex(@"^(https|stremio)://\S+$")]
    private static partial Regex LinkPattern();

    /// <summary>
    /// The anchors make the whole text the address: leading or trailing spaces, http links or any
    /// embedded whitespace all fail.
    /// </summary>
    public static bool IsLink(string text) => LinkPattern().IsMatch(text);

    // An address that cannot be read names itself.
    public static string? Name(string? url)
    {
        // The custom scheme is swapped for https only so Uri parses it; null or unparseable text
        // is returned as given.
        if (url is null || !Uri.TryCreate(Regex.Replace(url, "^stremio://", "https://"), UriKind.Absolute, out var parsed))
        {
            return url;
        }
        var host = parsed.Host.StartsWith("www.", StringComparison.Ordinal) ? parsed.Host[4..] : parsed.Host;
        // For the host prefix checked here, the manifest path at the root gets the recommended
        // label, and any other path on that host gets the fixed source name; all other hosts show
        // their bare host.
        return host.StartsWith("torrentio.", StringComparison.Ordinal)
            ? parsed.AbsolutePath == "/manifest.json" ? "Recommended sources" : "Torrentio"
            : host;
    }
}
