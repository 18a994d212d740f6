// One toast at a time: a newer toast takes the place of an older one, and the older one's timer
// then leaves it alone.
using Gardanor.Data;

namespace Gardanor.Tests.Shell;

public class ToastCenterTests
{
    [Fact]
    public async Task ANewerToastOutlivesTheTimerOfTheOneItReplaced()
    {
        // The dismissal timer continues on the caller's SynchronizationContext, as on the UI thread.
        var before = SynchronizationContext.Current;
        UiContext.Install();
        try
        {
            var toasts = new ToastCenter();
            toasts.Show("Removed from Continue watching", "Undo", () => { }, duration: 0.05);
            toasts.Show("Code copied", duration: 0.6);
            await Task.Delay(300);
            Assert.Equal("Code copied", toasts.Current?.Message);
            await Task.Delay(700);
            Assert.Null(toasts.Current);
        }
        finally { SynchronizationContext.SetSynchronizationContext(before); }
    }
}
