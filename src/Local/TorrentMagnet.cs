/*
 * Builds a magnet link from the raw bytes of a torrent file by walking its bencoded values without
 * decoding them. From gets key positions from Entries, which uses Skip to find where each value
 * ends, hashes the exact bytes of the `info` value with SHA-1, and then reads `name` inside `info`
 * and `announce` at the top level through Text. Any structure these helpers can't follow raises
 * FormatException, which From turns into null.
 */
namespace Gardanor.Local;

/// <summary>
/// A magnet link for a torrent file.
///
/// The link only needs two things from the file: its hash and, where the file has one, a
/// tracker to find peers on. The hash must cover the file's `info` section exactly as it
/// is in the file — re-encoding it would change the hash — so this walks the bencoding and
/// takes that section's bytes as they came.
/// </summary>
public static class TorrentMagnet
{
    /// <summary>
    /// Returns null when there is no `info` key or the bytes don't parse; the name and tracker
    /// parts are each added only when present and a string.
    /// </summary>
    public static string? From(byte[] bytes)
    {
        try
        {
            // Entries throws unless the first byte is 'd', so a file that isn't a dictionary at
            // the top yields null.
            var top = Entries(bytes, 0);
            if (!top.TryGetValue("info", out var info)) return null;
            // SHA-1 gives 20 bytes, so the hash is always 40 lowercase hex characters.
            var hash = Convert.ToHexStringLower(
                System.Security.Cryptography.SHA1.HashData(bytes.AsSpan(info.Start, info.End - info.Start)));

            var link = new List<string> { "xt=urn:btih:" + hash };
            // info.Start is the first byte of the value itself, so Entries sees its 'd'; if `info`
            // is not a dictionary this throws and the result is null.
            var infoEntries = Entries(bytes, info.Start);
            // A missing key gives a default Span(0, 0), which Text rejects because End is not past
            // Start.
            if (Text(bytes, infoEntries.GetValueOrDefault("name")) is { } name)
                link.Add("dn=" + Uri.EscapeDataString(name));
            if (Text(bytes, top.GetValueOrDefault("announce")) is { } tracker)
                link.Add("tr=" + Uri.EscapeDataString(tracker));
            // The result is shaped like "magnet:?xt=urn:btih:<hash>&dn=...&tr=...", with the
            // optional parts percent-escaped.
            return "magnet:?" + string.Join("&", link);
        }
        catch (FormatException) { return null; }   // not a torrent file this understands
    }

    private const byte End = (byte)'e';

    /// <summary>
    /// One value in bencoding: an integer, a string, or a list/dictionary of them. Returns
    /// where it ends, so anything inside can be read without being understood.
    /// </summary>
    private static int Skip(byte[] bytes, int at)
    {
        var depth = 0;                                           // lists/dictionaries still open
        do
        {
            // Running off the end of the array means the value is truncated.
            if (at >= bytes.Length) throw new FormatException();
            switch ((char)bytes[at])
            {
                case 'i':                                        // an integer, ended by 'e'
                    // The first 'e' after the 'i' closes it: "i42e" at 0 gives end 3, so the next
                    // value starts at 4.
                    var end = Array.IndexOf(bytes, End, at);
                    if (end < 0) throw new FormatException();
                    at = end + 1;
                    break;
                case 'l':                                        // a list
                case 'd':                                        // a dictionary — also a list, of pairs
                    depth++;
                    at++;
                    break;
                // An 'e' counts as a close only while something is open; at depth zero it reaches
                // the string case.
                case 'e' when depth > 0:                         // the end of the innermost open one
                    depth--;
                    at++;
                    break;
                default:                                         // a string: "length:" then that many bytes
                    var colon = Array.IndexOf(bytes, (byte)':', at);
                    // The bound on size keeps the returned position within the array: "4:spam" at
                    // 0 gives colon 1, size 4, and the next value at 6.
                    if (colon < 0 || !int.TryParse(System.Text.Encoding.ASCII.GetString(bytes, at, colon - at), out var size)
                        || size < 0 || size > bytes.Length - colon - 1)
                        throw new FormatException();
                    at = colon + 1 + size;
                    break;
            }
        } while (depth > 0);
        // A scalar leaves depth at 0, so the loop runs once; a list or dictionary returns just
        // past its matching 'e'.
        return at;
    }

    /// <summary>Every key in a dictionary, with where its value sits — so just `info` can be hashed.</summary>
    private static Dictionary<string, Span> Entries(byte[] bytes, int at)
    {
        // Precondition: `at` must point at a dictionary's 'd'.
        if (at >= bytes.Length || bytes[at] != 'd') throw new FormatException();
        var result = new Dictionary<string, Span>();
        var i = at + 1;
        // Stops at the dictionary's closing 'e', or at the end of the array if that never comes.
        while (i < bytes.Length && bytes[i] != End)
        {
            var keyEnd = Skip(bytes, i);
            // Keys must be strings; Text returns null for anything else, which is rejected here.
            var key = Text(bytes, new Span(i, keyEnd)) ?? throw new FormatException();
            var valueEnd = Skip(bytes, keyEnd);
            // A repeated key keeps the later value. The span starts at the value's first byte,
            // which is what the hash covers.
            result[key] = new Span(keyEnd, valueEnd);
            i = valueEnd;
        }
        return result;
    }

    /// <summary>A string value, decoded; null unless that is what it is.</summary>
    private static string? Text(byte[] bytes, Span span)
    {
        // Rejects an empty span and any value that starts as an integer, list or dictionary.
        if (span.End <= span.Start || bytes[span.Start] is (byte)'i' or (byte)'l' or (byte)'d') return null;
        var colon = Array.IndexOf(bytes, (byte)':', span.Start);
        // Decodes the bytes after the length prefix up to the span's end as UTF-8.
        return colon < 0 ? null : System.Text.Encoding.UTF8.GetString(bytes, colon + 1, span.End - colon - 1);
    }

    /// <summary>
    /// A half-open range of byte positions, from Start up to but not including End.
    /// </summary>
    private readonly record struct Span(int Start, int End);
}
