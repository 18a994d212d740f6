/*
 * Holds the single toast on screen as an observable property for the UI to bind to. A new Show
 * replaces the current toast and restarts its dismissal timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;

namespace Gardanor.Data;

/// <summary>
/// One message at a time, mirroring the web's toast.
/// </summary>
public sealed partial class ToastCenter : ObservableObject
{
    /// <param name="ActionLabel">When set, a button that runs <see cref="Action"/>.</param>
    public sealed record Toast(string Message, string? ActionLabel, Action? Action);

    [ObservableProperty]
    private Toast? current;

    private CancellationTokenSource? dismissal;

    public void Show(string message, string? actionLabel = null, Action? action = null, double duration = 6)
    {
        var shown = new Toast(message, actionLabel, action);
        // Set before the old timer is cancelled, so the new toast is already current when the
        // previous one's continuation could run.
        Current = shown;
        dismissal?.Cancel();
        // Each toast gets its own source; cancelling the previous one keeps an older timer from
        // clearing this toast early.
        dismissal = new CancellationTokenSource();
        var token = dismissal.Token;
        // The continuation runs only if the delay completes, since a cancelled delay is skipped,
        // and it runs on the caller's synchronization context, so Show must be called from a
        // thread that has one, such as the UI thread; the equality check leaves alone anything
        // shown since.
        _ = Task.Delay(TimeSpan.FromSeconds(duration), token).ContinueWith(
            _ => { if (Current == shown) { Current = null; } },
            token,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// The timer is left running; when it fires, Current no longer equals the shown toast, so it
    /// changes nothing.
    /// </summary>
    public void Dismiss() => Current = null;
}
