// One toast at a time: a newer toast takes the place of an older one, and the older one's timer
// then leaves it alone.
using System.Diagnostics;
using Gardanor.Data;

namespace Gardanor.Tests.Shell;

public class ToastCenterTests
{
    [Fact]
    public async Task ANewerToastOutlivesTheTimerOfTheOneItReplaced()
    {
        // The dismissal timer continues on the caller's SynchronizationContext, as on the UI thread.
        UiContext.Install();
        var toasts = new ToastCenter();
        var shown = Stopwatch.StartNew();
        toasts.Show("Removed from Continue watching", "Undo", () => { }, duration: 0.05);
        toasts.Show("Code copied", duration: 0.5);

        // Had the older timer taken it, the toast would be gone after 0.05 s, not its own 0.5 s.
        await Waiting.Until(() => toasts.Current is null);
        Assert.True(shown.Elapsed >= TimeSpan.FromSeconds(0.45), $"gone after {shown.Elapsed}");
    }
}
