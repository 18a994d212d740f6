/*
 * Source-generated P/Invoke bindings for libmpv's client and render functions, the integer
 * constants they exchange, and structs laid out like the native event and render-parameter
 * records. Strings going in are marshalled as UTF-8. Strings coming back are raw pointers: Utf8
 * decodes them when mpv keeps ownership, and GetString decodes them and then releases them with
 * Free.
 */
using System.Runtime.InteropServices;

namespace Gardanor.Player.Mpv;

// The subset of libmpv that we use. Handwritten rather than machine-generated because the header
// is stable and this way every parameter is visible, instead of being buried in a generated mess.
//
// https://github.com/mpv-player/mpv/blob/master/include/mpv/client.h
// https://github.com/mpv-player/mpv/blob/master/include/mpv/render.h

internal static partial class LibMpv
{
    private const string Dll = "libmpv-2.dll";

    // mpv_format
    public const int FormatNone = 0;
    public const int FormatString = 1;
    public const int FormatFlag = 3;    // bool
    public const int FormatInt64 = 4;
    public const int FormatDouble = 5;

    // The same mpv_format values, as an event's Format is read back.
    public enum PropertyFormat { None = FormatNone, String = FormatString, Flag = FormatFlag, Int64 = FormatInt64, Double = FormatDouble }

    // mpv_event_id
    public enum EventId { None = 0, Shutdown = 1, LogMessage = 2, EndFile = 7, FileLoaded = 8, PlaybackRestart = 21, PropertyChange = 22 }

    // mpv_end_file_reason
    public enum EndFileReason { Error = 4 }

    // mpv_render_param_type
    public const int RenderParamInvalid = 0;
    public const int RenderParamApiType = 1;
    public const int RenderParamD3D11InitParams = 21;
    public const int RenderParamD3D11Fbo = 22;

    // mpv_render_update_flag
    public const ulong RenderUpdateFrame = 1UL << 0;

    [LibraryImport(Dll, EntryPoint = "mpv_create")]
    public static partial IntPtr Create();

    [LibraryImport(Dll, EntryPoint = "mpv_initialize")]
    public static partial int Initialize(IntPtr handle);

    [LibraryImport(Dll, EntryPoint = "mpv_terminate_destroy")]
    public static partial void TerminateDestroy(IntPtr handle);

    [LibraryImport(Dll, EntryPoint = "mpv_free")]
    public static partial void Free(IntPtr data);

    /// <summary>
    /// Args points to a null-terminated array of UTF-8 string pointers, and replyUserdata comes
    /// back in ReplyUserdata of the completion event so a reply can be matched to its request.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_command_async")]
    public static unsafe partial int CommandAsync(IntPtr handle, ulong replyUserdata, IntPtr* args);

    /// <summary>
    /// Returns a pointer into memory mpv owns, which is never freed here; on timeout the event's
    /// EventId is EventId.None.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_wait_event")]
    public static unsafe partial Event* WaitEvent(IntPtr handle, double timeout);

    [LibraryImport(Dll, EntryPoint = "mpv_wakeup")]
    public static partial void Wakeup(IntPtr handle);

    /// <summary>
    /// The returned text is static, so decode it with Utf8 and never pass it to Free.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_error_string")]
    public static partial IntPtr ErrorString(int error);

    /// <summary>
    /// Parameters must end with an entry whose Type is RenderParamInvalid, as RenderLoop does.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_render_context_render")]
    public static unsafe partial int RenderContextRender(IntPtr context, RenderParam* parameters);

    [LibraryImport(Dll, EntryPoint = "mpv_render_context_update")]
    public static partial ulong RenderContextUpdate(IntPtr context);

    [LibraryImport(Dll, EntryPoint = "mpv_render_context_report_swap")]
    public static partial void RenderContextReportSwap(IntPtr context);

    /// <summary>
    /// Callback runs on one of mpv's threads whenever a new frame or a redraw is due; it must only
    /// wake the render thread, never render itself.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_render_context_set_update_callback")]
    public static unsafe partial void RenderContextSetUpdateCallback(IntPtr context, delegate* unmanaged<nint, void> callback, IntPtr callbackContext);

    [LibraryImport(Dll, EntryPoint = "mpv_render_context_free")]
    public static partial void RenderContextFree(IntPtr context);

    [LibraryImport(Dll, EntryPoint = "mpv_set_option_string", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int SetOptionString(IntPtr handle, string name, string value);

    [LibraryImport(Dll, EntryPoint = "mpv_set_property_string", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int SetPropertyString(IntPtr handle, string name, string value);

    /// <summary>
    /// Data must point to a value of the type named by format: a 32-bit int for FormatFlag, a long
    /// for FormatInt64, a double for FormatDouble.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_set_property", StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int SetProperty(IntPtr handle, string name, int format, void* data);

    /// <summary>
    /// The result is allocated by mpv and must be released with Free; GetString does both the
    /// decode and the release.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "mpv_get_property_string", StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr GetPropertyString(IntPtr handle, string name);

    [LibraryImport(Dll, EntryPoint = "mpv_observe_property", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int ObserveProperty(IntPtr handle, ulong replyUserdata, string name, int format);

    [LibraryImport(Dll, EntryPoint = "mpv_request_log_messages", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int RequestLogMessages(IntPtr handle, string minLevel);

    [LibraryImport(Dll, EntryPoint = "mpv_render_context_create")]
    public static unsafe partial int RenderContextCreate(out IntPtr context, IntPtr handle, RenderParam* parameters);

    /// <summary>
    /// Decodes without freeing, for pointers mpv keeps ownership of such as event and log-message
    /// fields; a null pointer gives null.
    /// </summary>
    public static string? Utf8(IntPtr text)
        => text == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(text);

    public static unsafe string? GetString(IntPtr handle, string name)
    {
        IntPtr value = GetPropertyString(handle, name);
        if (value == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUTF8(value);
        }
        finally
        {
            Free(value);
        }
    }

    // Layout-compatible with mpv_event. The data pointer is only valid until the next WaitEvent.
    public struct Event
    {
        public int EventId;
        public int Error;
        public ulong ReplyUserdata;
        /// <summary>
        /// The payload type depends on EventId: EventEndFileData for EndFile,
        /// EventLogMessageData for LogMessage, EventProperty for PropertyChange.
        /// </summary>
        public IntPtr Data;
    }

    // mpv_event_end_file.
    public struct EventEndFileData
    {
        /// <summary>
        /// When Reason equals EndFileReason.Error, Error holds the mpv error code, which ErrorString
        /// turns into text.
        /// </summary>
        public int Reason;
        public int Error;
    }

    // mpv_event_log_message.
    public struct EventLogMessageData
    {
        public IntPtr Prefix;
        public IntPtr Level;
        public IntPtr Text;
    }

    // mpv_event_property.
    public struct EventProperty
    {
        public IntPtr Name;
        public int Format;
        /// <summary>
        /// Points to a value of the type given by Format, and like the rest of the event it is
        /// readable only until the next WaitEvent.
        /// </summary>
        public IntPtr Data;
    }

    public struct RenderParam
    {
        public int Type;
        public IntPtr Data;
    }
}
