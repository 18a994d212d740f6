/*
 * Streams an XMLTV guide through a plain string scanner rather than an XML parser. Read checks for
 * the gzip signature, decodes the file in character chunks and joins each chunk to the previous
 * leftover before handing it to Consume. Consume cuts out each complete channel or programme
 * element: it reports channel ids and their display names to the matcher, and passes each
 * programme to Programme. Programme filters by wanted channel and by the From/To window before
 * calling OnProgramme. Attribute, AllText and Decode do the string-level extraction, and both
 * callbacks are reached in file order.
 */
using System.IO.Compression;
using System.Text;

namespace Gardanor.Live;

/// <summary>The guide for the channels that matched, never the whole file.</summary>
public static class XmltvReader
{
    // GZipStream decodes as it is read, so a compressed guide never holds both copies at once.
    public static void Read(string file, Options options)
    {
        using var raw = File.OpenRead(file);
        var magic = new byte[2];
        // The bytes 0x1f 0x8b are the gzip signature; a file shorter than two bytes is read as
        // plain text.
        bool gzip = raw.Read(magic, 0, 2) == 2 && magic[0] == 0x1f && magic[1] == 0x8b;
        // Rewinds so the signature bytes are not lost, because both the gzip decoder and the plain
        // reader must start at byte zero.
        raw.Position = 0;

        // 1 M characters at a time. The buffer holds one chunk plus the part of the file not
        // yet consumed, so memory stays flat however large the guide is.
        using Stream stream = gzip ? new GZipStream(raw, CompressionMode.Decompress) : raw;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var chunk = new char[1048576];
        var buffer = "";
        int read;
        while ((read = reader.Read(chunk, 0, chunk.Length)) > 0) {
            // Each pass builds a new string from the leftover plus the new chunk. Consume returns
            // only the unprocessed tail, so an element split across two chunks is completed on the
            // next pass.
            buffer = Consume(buffer + new string(chunk, 0, read), options);
        }
        Consume(buffer, options);
    }

    // Handles every whole <channel> and <programme> element in the buffer and returns what is
    // left over for the next chunk.
    private static string Consume(string buffer, Options options)
    {
        // Everything before i has already been handled.
        int i = 0;
        while (true) {
            int open = -1;
            bool isProgramme = false;
            int search = i;
            // Walks each '<' from i until it finds an element start. Closing tags, comments and
            // other elements are skipped.
            while (true) {
                int lt = buffer.IndexOf('<', search);
                if (lt < 0) {
                    break;
                }
                if (string.CompareOrdinal(buffer, lt, "<programme", 0, 10) == 0) {
                    open = lt;
                    isProgramme = true;
                    break;
                }
                if (string.CompareOrdinal(buffer, lt, "<channel", 0, 8) == 0) {
                    open = lt;
                    break;
                }
                // A '<' within the last ten characters may have its name cut off at the chunk
                // boundary, so the search stops rather than stepping past it.
                if (lt + 10 > buffer.Length) {
                    break;
                }
                search = lt + 1;
            }

            // Example: with i = 0 and a 5,000-character buffer holding no element start,
            // characters 4,984 onward are carried over.
            if (open < 0) {
                // The tail can begin inside a tag that arrives with the next chunk, so it is
                // kept rather than discarded. Sixteen covers the longest tag name looked for.
                return buffer[Math.Max(i, buffer.Length - 16)..];
            }

            int nameEnd = open + (isProgramme ? "<programme".Length : "<channel".Length);
            // If the opening tag has not ended yet, the whole element from its '<' is returned and
            // read again with the next chunk.
            int end = buffer.IndexOf('>', nameEnd);
            if (end < 0) {
                return buffer[open..];
            }

            // A '/' just before '>' marks a self-closing element, which has an empty body and no
            // closing tag.
            bool selfClosing = buffer[end - 1] == '/';
            int bodyStart, close;
            if (selfClosing) {
                bodyStart = close = end + 1;
            } else {
                string needle = isProgramme ? "</programme>" : "</channel>";
                int closeAt = buffer.IndexOf(needle, end + 1, StringComparison.Ordinal);
                if (closeAt < 0) {
                    return buffer[open..];
                }
                // For a normal element, bodyStart is the index of the closing tag, where the body
                // slice ends. close points just past that tag.
                bodyStart = closeAt;
                close = closeAt + needle.Length;
            }

            string openTag = buffer[open..(end + 1)];
            string body = selfClosing ? "" : buffer[(end + 1)..bodyStart];

            if (isProgramme) {
                Programme(openTag, body, options);
            } else {
                // A channel without an id is skipped. Every display-name is passed on, not only
                // the first.
                string? id = Attribute(openTag, "id");
                if (id != null) {
                    options.Matcher.OnChannel(id, AllText(body, "display-name"));
                }
            }

            // Resumes after the element, so text between elements is passed over.
            i = close;
        }
    }

    private static void Programme(string openTag, string body, Options options)
    {
        string? id = Attribute(openTag, "channel");
        // The channel check comes before any time parsing. A programme whose start or stop is
        // missing or cannot be parsed is dropped.
        if (id is null || !options.Matcher.Wants(id)) {
            return;
        }
        if (LivePlaylistParser.XmltvTime(Attribute(openTag, "start") ?? "") is not { } start) {
            return;
        }
        if (LivePlaylistParser.XmltvTime(Attribute(openTag, "stop") ?? "") is not { } end) {
            return;
        }
        // Touching is not overlap: a programme stopping exactly at From, or starting exactly at
        // To, is dropped.
        if (end <= options.From || start >= options.To) {
            return;
        }
        // <title> may be repeated per language; the first is what this app picks for itself.
        if (AllText(body, "title").FirstOrDefault() is not { } title) {
            return;
        }
        // The description is optional and may be null.
        string? description = AllText(body, "desc").FirstOrDefault();
        options.OnProgramme(id, new LiveProgramme(start, end, title, description));
    }

    // Attributes are read as name="value" or name='value'.
    private static string? Attribute(string tag, string name)
    {
        foreach (char quote in new[] { '"', '\'' }) {
            // The leading space stops name from matching the tail of a longer attribute, such as
            // an id query matching xid="…".
            string needle = $" {name}={quote}";
            int at = tag.IndexOf(needle, StringComparison.Ordinal);
            if (at < 0) {
                continue;
            }
            int valueStart = at + needle.Length;
            int valueEnd = tag.IndexOf(quote, valueStart);
            if (valueEnd < 0) {
                continue;
            }
            // The value runs to the next matching quote and is entity-decoded.
            return Decode(tag[valueStart..valueEnd]);
        }
        return null;
    }

    // Every occurrence, rather than only the first, so that a guide's repeated titles are not
    // dropped. Text inside CDATA is taken verbatim. Searching for "<tag" and then '>' also
    // matches tags with attributes such as <title lang="en">.
    private static List<string> AllText(string body, string tag)
    {
        var found = new List<string>();
        int start = 0;
        while (true) {
            int open = body.IndexOf("<" + tag, start, StringComparison.Ordinal);
            if (open < 0) {
                break;
            }
            int contentStart = body.IndexOf('>', open + tag.Length + 1);
            if (contentStart < 0) {
                break;
            }
            int close = body.IndexOf("</" + tag + ">", contentStart + 1, StringComparison.Ordinal);
            if (close < 0) {
                break;
            }
            string text = body[(contentStart + 1)..close];
            // Example: "<![CDATA[A & B]]>" becomes "A & B", with the 9-character opener and the
            // 3-character closer cut off.
            if (text.StartsWith("<![CDATA[", StringComparison.Ordinal) && text.EndsWith("]]>", StringComparison.Ordinal)) {
                text = text[9..^3];
            } else {
                text = Decode(text);
            }
            // Entries that are blank after trimming are dropped, so FirstOrDefault yields the
            // first non-empty text.
            text = text.Trim();
            if (text.Length > 0) {
                found.Add(text);
            }
            // Skips the closing tag, which is "</" plus the name plus ">", tag.Length + 3
            // characters.
            start = close + tag.Length + 3;
        }
        return found;
    }

    private static string Decode(string text)
    {
        if (!text.Contains('&')) {
            return text;
        }
        // &amp; is replaced last so that "&amp;lt;" becomes "&lt;" rather than "<".
        foreach ((string entity, string character) in new[] {
            ("&lt;", "<"), ("&gt;", ">"), ("&quot;", "\""), ("&apos;", "'"), ("&#39;", "'"), ("&amp;", "&"),
        }) {
            text = text.Replace(entity, character, StringComparison.Ordinal);
        }
        return text;
    }

    /// <param name="From">Only the days shown are kept. Programmes are kept as
    /// start &lt; To and stop &gt; From, so one crossing midnight lands under the day it is on.</param>
    /// <param name="OnProgramme">Called once per kept programme, with the channel id it
    /// belongs to. Streamed rather than accumulated.</param>
    public sealed record Options(DateTimeOffset From, DateTimeOffset To, GuideMatcher Matcher,
        Action<string, LiveProgramme> OnProgramme);
}
