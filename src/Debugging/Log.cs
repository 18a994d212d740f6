/*
 * Records failures from work whose result no one awaits: Run awaits the task and turns any
 * exception into a one-line Write.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Gardanor.Debugging;

/// <summary>
/// Logging for things nothing watches the result of — a tray click, a fire-and-forget task.
/// Written to Debug output (visible under a debugger or with DebugView) rather than a file.
/// </summary>
public static class Log
{
    /// <summary>For fire-and-forget work whose failure should be recorded, not crash the app.</summary>
    public static async void Run(Task task)
    {
        // Every exception is caught, so a faulted task never escapes; outside debug builds the
        // Write call and its message formatting are dropped, leaving the failure unrecorded.
        try { await task; }
        catch (Exception e) { Write($"{e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>Writes <paramref name="message"/> to Debug output; only debug builds keep the call.</summary>
    [Conditional("DEBUG")]
    public static void Write(string message) => Debug.WriteLine(message);
}
