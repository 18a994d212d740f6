/*
 * Wraps one libmpv instance as a bindable player. The constructor sets options, initializes the
 * core, subscribes to a few properties and starts a background thread that waits on mpv events.
 * User actions become asynchronous mpv commands or property writes. Property changes and error
 * endings arrive on the event thread and are posted to the UI dispatcher as observable property
 * updates. Once Dispose starts, the closing flag and the zeroed handle turn every call into a
 * no-op, and teardown joins the event thread before the renderer and the core are destroyed.
 */
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Gardanor.Player.Mpv;

namespace Gardanor.Player;

// Drives libmpv from the GUI thread: commands go out directly (mpv's API is
// thread-safe), its replies come back on a dedicated event thread and are
// marshalled to the dispatcher here; everything stops at Dispose.
public sealed partial class MpvPlayer : ObservableObject, IDisposable
{
    public enum TrackKind { Audio, Sub }
    /// <summary>
    /// ExternalUrl is set only for external tracks and holds the address the subtitle came from,
    /// with downloaded temporary copies mapped back to their source URL.
    /// </summary>
    public sealed record Track(
        int Id, TrackKind Kind, string? Language, string? Title, string? Codec, bool Selected, string? ExternalUrl);

    [ObservableProperty] private double position;
    [ObservableProperty] private double? duration;
    [ObservableProperty] private bool paused;
    /// <summary>
    /// Starts true so the interface shows buffering until mpv first reports paused-for-cache.
    /// </summary>
    [ObservableProperty] private bool buffering = true;
    [ObservableProperty] private bool started;
    [ObservableProperty] private bool ended;
    /// <summary>
    /// A user-facing message, set when construction fails or a file ends with an error; otherwise
    /// it stays null.
    /// </summary>
    [ObservableProperty] private string? failed;
    [ObservableProperty] private IReadOnlyList<Track> tracks = [];

    private nint handle;
    private readonly VideoRenderer renderer;
    private readonly Thread events;
    private readonly DispatcherQueue ui;
    private volatile bool closing;
    /// <summary>
    /// The last time-pos posted to the UI; starting at -1 means the first reported position is
    /// always posted.
    /// </summary>
    private double postedPosition = -1;

    // Local copies of header-gated subtitles, mapped back to the URL they
    // were fetched from so the track list shows the original address.
    // Written on the UI thread and read by ReadTracks on the event thread.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> subtitleCopies = new();
    /// <summary>
    /// Set by Load to the current stream's headers, null when it carries none, and decides whether
    /// AddSubtitle lets mpv fetch the file or downloads a copy itself with these headers.
    /// </summary>
    private IReadOnlyDictionary<string, string>? streamHeaders;

    public MpvPlayer()
    {
        // Must run on a thread that has a dispatcher queue, since every event reaches the bound
        // properties through it.
        ui = DispatcherQueue.GetForCurrentThread();
        try
        {
            handle = LibMpv.Create();
            if (handle == 0) throw new InvalidOperationException("mpv_create failed");
            // Options must be set before Initialize, which is why this loop comes first.
            foreach (var (name, value) in (ReadOnlySpan<(string, string)>)[
                ("vo", "libmpv"),            // hosted in this window, no OSC
                ("hwdec", "auto-safe"),      // GPU decode where the codec allows
                ("ytdl", "no"),              // never spawn an external process
                ("input-default-bindings", "no"),
                ("input-media-keys", "yes"), // keyboard transport keys
                ("keep-open", "yes"),        // pin the last frame at EOF
                ("idle", "yes"),             // stay alive for the next Load
                ("subs-match-os-language", "no"),
                ("subs-fallback", "no"),     // never auto-pick a subtitle
                ("subs-fallback-forced", "always"), // forced signs are not subs
                ("cache", "yes"),
                ("demuxer-max-bytes", "256MiB")])
                LibMpv.SetOptionString(handle, name, value);
            // only real trouble reaches the event queue
            LibMpv.RequestLogMessages(handle, "error");

            var initResult = LibMpv.Initialize(handle);
            if (initResult < 0)
                throw new InvalidOperationException("mpv_initialize: " +
                    LibMpv.Utf8(LibMpv.ErrorString(initResult)));

            // Every observer uses reply id 0, so OnProperty tells them apart only by name and
            // format.
            LibMpv.ObserveProperty(handle, 0, "time-pos", LibMpv.FormatDouble);
            LibMpv.ObserveProperty(handle, 0, "duration", LibMpv.FormatDouble);
            LibMpv.ObserveProperty(handle, 0, "pause", LibMpv.FormatFlag);
            LibMpv.ObserveProperty(handle, 0, "paused-for-cache", LibMpv.FormatFlag);
            LibMpv.ObserveProperty(handle, 0, "eof-reached", LibMpv.FormatFlag);
            // Observed with no format, so a change carries no data and ReadTracks then reads each
            // field by name.
            LibMpv.ObserveProperty(handle, 0, "track-list", LibMpv.FormatNone);

            // If any earlier step throws one of the caught exceptions, renderer and events stay
            // null, which is why later code uses the null-conditional operator on them.
            renderer = new VideoRenderer(handle);
            events = new Thread(EventLoop) { IsBackground = true, Name = "mpv events" };
            events.Start();
        }
        catch (Exception e) when (e is DllNotFoundException or InvalidOperationException
                                    or SharpGen.Runtime.SharpGenException)
        { Failed = "The player could not start"; }
    }

    public void Attach(SwapChainPanel panel) => renderer?.Attach(panel);

    public void Load(string url, double? start, IReadOnlyDictionary<string, string>? headers = null)
    {
        // Playlist replace, resume folded into the same load.
        Command("change-list", "http-header-fields", "clr", "");
        // The header list is cleared just above and rebuilt on every load, so headers from a
        // previous stream never carry over; each entry is sent as "Name: value".
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            Command("change-list", "http-header-fields", "append", $"{name}: {value}");
        streamHeaders = headers is { Count: > 0 } ? headers : null;
        var args = new List<string> { url, "replace", "-1" };
        // The resume time is truncated to whole seconds and passed as a per-file option, so 93.7
        // becomes start=93; null, zero or a negative start plays from the beginning.
        if (start is > 0) args.Add($"start={(int)start.Value}");
        Command(["loadfile", .. args]);
    }

    /// <summary>
    /// Paused itself is not set here; it changes only when the observed pause property comes back
    /// through OnProperty.
    /// </summary>
    public void TogglePause() => SetFlag("pause", !Paused);
    public void SetPaused(bool value) => SetFlag("pause", value);

    /// <summary>
    /// Seconds use the invariant culture so a comma decimal separator never reaches mpv; absolute
    /// targets a time, while relative adds to the current position, as in SeekBy(-10).
    /// </summary>
    public void SeekTo(double seconds) =>
        Command("seek", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "absolute");

    public void SeekBy(double seconds) =>
        Command("seek", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "relative");

    public double Volume
    {
        // Falls back to 100 when the property cannot be read, including after Dispose has begun.
        get => double.TryParse(Get("volume"), System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : 100;
        // Clamped to 0–130, so 150 is sent as 130 and -5 as 0.
        set => SetString("volume", Math.Clamp(value, 0, 130)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads the current mute state from mpv instead of tracking it locally.
    /// </summary>
    public void ToggleMute() => SetString("mute", Get("mute") == "yes" ? "no" : "yes");

    /// <summary>
    /// Null turns subtitles off by sending "no".
    /// </summary>
    public void SelectSubtitle(int? id) =>
        SetString("sid", id?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "no");

    // A live audio renderer is filled at device speed; changing which
    // stream feeds it can only be heard after it drains what was already
    // accepted, so the next packet is flushed first and the switch applies
    // immediately instead of half a second late.
    public void SelectAudio(int id)
    {
        SetString("aid", id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Command("seek", "0", "relative+exact");
    }

    public void AddSubtitle(string url, string? title, string? language)
    {
        // Without headers mpv fetches and selects the URL itself; with headers the file is
        // downloaded with them first and the local copy is added. A missing title goes as "",
        // which mpv reads as none, so it does not end the arguments before the language.
        if (streamHeaders is null) Command("sub-add", url, "select", title ?? "", language!);
        else AddCopy(url, title, language, streamHeaders);
    }

    private void AddCopy(string url, string? title, string? language, IReadOnlyDictionary<string, string> headers) =>
        SubtitleCopy.Fetch(url, SubtitleClient, headers, path =>
        {
            // Recorded before sub-add so the track-list change it triggers can already map the
            // temporary path back to url.
            subtitleCopies[path] = url;
            Command("sub-add", path, "select", title ?? "", language!);
        });

    /// <summary>
    /// Shared by all downloads; each request gives up after 20 seconds, which Fetch catches as a
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient SubtitleClient =
        new() { Timeout = TimeSpan.FromSeconds(20) };

    public void SetSubtitleDelay(double seconds) =>
        SetString("sub-delay", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns null once the handle is zeroed or closing is set, and callers treat that like an
    /// unreadable property.
    /// </summary>
    private string? Get(string name) =>
        handle != 0 && !closing ? LibMpv.GetString(handle, name) : null;

    private void SetString(string name, string value)
    {
        if (handle == 0 || closing) return;
        LibMpv.SetPropertyString(handle, name, value);
    }

    private void SetFlag(string name, bool value) => SetString(name, value ? "yes" : "no");

    private unsafe void Command(params string[] args)
    {
        if (handle == 0 || closing) return;
        // The extra slot stays zero and terminates the argument array.
        var ptrs = new nint[args.Length + 1];
        try
        {
            for (var i = 0; i < args.Length; i++) ptrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            fixed (nint* p = ptrs) LibMpv.CommandAsync(handle, 0, p); // reply 0 = fire and forget
        }
        finally
        {
            // Frees every marshalled string even if marshalling failed partway, skipping the slots
            // still zero.
            foreach (var p in ptrs) if (p != 0) Marshal.FreeCoTaskMem(p);
        }
    }

    private unsafe void EventLoop()
    {
        var mpv = handle; // the loop outlives this.handle being zeroed under it
        while (true)
        {
            // Blocks with no timeout until an event arrives or Dispose calls Wakeup.
            var evt = LibMpv.WaitEvent(mpv, -1);
            // Checked after every wake so the loop exits without reading the event once Dispose
            // has begun.
            if (closing) return;
            switch ((LibMpv.EventId)evt->EventId)
            {
                case LibMpv.EventId.Shutdown:
                    return; // Dispose zeroes the handle; nothing dereferences later
                case LibMpv.EventId.PropertyChange:
                    OnProperty((LibMpv.EventProperty*)evt->Data);
                    break;
                case LibMpv.EventId.PlaybackRestart:
                    // Nothing in this class resets Started, so it stays true after the first
                    // restart.
                    ui.TryEnqueue(() => Started = true);
                    break;
                case LibMpv.EventId.EndFile:
                {
                    var end = (LibMpv.EventEndFileData*)evt->Data;
                    // Only error endings are reported; normal ends, stops and replacement by a new
                    // Load are ignored.
                    if ((LibMpv.EndFileReason)end->Reason != LibMpv.EndFileReason.Error) break;
                    var message = LibMpv.Utf8(LibMpv.ErrorString(end->Error));
                    ui.TryEnqueue(() => Failed = $"The video could not play ({message})");
                    break;
                }
            }
        }
    }

    private unsafe void OnProperty(LibMpv.EventProperty* property)
    {
        var name = LibMpv.Utf8(property->Name);
        switch ((LibMpv.PropertyFormat)property->Format)
        {
            case LibMpv.PropertyFormat.Flag:
            {
                // Name and value are copied into locals before posting, because the lambdas run
                // later on the UI thread, after this event has been handled.
                var value = *(int*)property->Data != 0;
                ui.TryEnqueue(() => { switch (name) { case "pause": Paused = value; break;
                    case "paused-for-cache": Buffering = value; break;
                    case "eof-reached": Ended = value; break; } });
                break;
            }
            case LibMpv.PropertyFormat.Double:
            {
                var value = *(double*)property->Data;
                switch (name)
                {
                    case "time-pos":
                        // ~4 Hz; the drag and the seek bar do not need
                        // more, and 30 GUI posts a second were the cost
                        if (Math.Abs(value - postedPosition) < 0.25) break;
                        // Only moves of at least 0.25 s are posted. After posting 10.0, a value of
                        // 10.1 is skipped and 10.3 is posted; a backward seek to 5 also passes,
                        // because the gap is absolute.
                        postedPosition = value;
                        ui.TryEnqueue(() => Position = value);
                        break;
                    case "duration": ui.TryEnqueue(() => Duration = value); break;
                }
                break;
            }
            // The tracks are read here on the event thread, so the UI receives a finished list in
            // one assignment.
            case LibMpv.PropertyFormat.None when name == "track-list":
            {
                var list = ReadTracks();
                ui.TryEnqueue(() => Tracks = list);
                break;
            }
            // Duration arrives with no format when mpv reports it as unavailable, and the UI then
            // sees null.
            case LibMpv.PropertyFormat.None when name == "duration":
                ui.TryEnqueue(() => Duration = null);
                break;
        }
    }

    private List<Track> ReadTracks()
    {
        var list = new List<Track>();
        // An unreadable count yields an empty list.
        if (!int.TryParse(Get("track-list/count"), out var count)) return list;
        for (var i = 0; i < count; i++)
        {
            var at = $"track-list/{i}/";
            var kind = Get(at + "type") switch
            {
                "audio" => TrackKind.Audio,
                "sub" => TrackKind.Sub,
                _ => (TrackKind?)null,
            };
            // Video and other track types, and tracks without a numeric id, are left out.
            if (kind is null || !int.TryParse(Get(at + "id"), out var id)) continue;
            // For external tracks, the filename is translated back to its source URL when it is a
            // downloaded copy; embedded tracks get null.
            var external = Get(at + "external") == "yes";
            list.Add(new Track(
                id, kind.Value,
                Get(at + "lang"), Get(at + "title"), Get(at + "codec"),
                Get(at + "selected") == "yes",
                !external ? null
                    : Get(at + "external-filename") is { } url
                        ? subtitleCopies.GetValueOrDefault(url, url) : null));
        }
        return list;
    }

    public void Dispose()
    {
        // Repeated calls, and a player whose core was never created, return at once.
        if (closing || handle == 0) return;
        // Set before the handle is cleared so the event thread and all setters stop first.
        closing = true;
        renderer?.Detach();
        var mpv = handle;
        handle = 0;
        // off the UI thread: terminate can block while the decoder stops
        Task.Run(() =>
        {
            // The order matters: the event loop must exit before the renderer and the core are
            // destroyed, since it still waits on this handle.
            LibMpv.Wakeup(mpv); // unblocks the event loop for join
            events?.Join();
            renderer?.Dispose();
            LibMpv.TerminateDestroy(mpv);
        });
    }
}

// http-header-fields reaches the demuxer only and sub-add fetches with no
// transport headers at all, so gated copies get fetched here and named as
// finished files.
internal static class SubtitleCopy
{
    /// <summary>
    /// Downloads url with the stream's headers, writes it to the temp folder and passes the path to
    /// added. Network, timeout, file and malformed-URL failures are swallowed, and added is then
    /// never called.
    /// </summary>
    public static async void Fetch(string url, HttpClient client, IReadOnlyDictionary<string, string> headers, Action<string> added)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
            using var response = await client.SendAsync(request);
            var bytes = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            // Extensions of one to four characters after the dot are kept, such as .vtt or .ass;
            // anything else, including no extension, becomes .srt.
            var extension = ext is { Length: > 1 and < 6 } ? ext : ".srt";
            // The first 16 hex characters of the URL's SHA-1 name the file, so the same URL always
            // maps to the same path and a repeat download overwrites it.
            var key = Convert.ToHexString(
                System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..16];
            var path = Path.Combine(Path.GetTempPath(), "gardanor-sub-" + key + extension);
            await File.WriteAllBytesAsync(path, bytes);
            added(path);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UriFormatException) { }
    }
}
