// What the tests give the models in place of the UI thread: a SynchronizationContext they schedule
// onto (the searching line, the toasts' timers), and a wait for their async-void flows to land.
namespace Gardanor.Tests;

/// <summary>Runs each posted callback on the pool with itself current again, as the UI thread stays current.</summary>
public sealed class UiContext : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object? state) =>
        ThreadPool.QueueUserWorkItem(_ => { SetSynchronizationContext(this); callback(state); });

    public static void Install() => SetSynchronizationContext(new UiContext());
}

public static class Waiting
{
    /// <summary>Waits until the condition holds, or fails after the given seconds.</summary>
    public static async Task Until(Func<Task<bool>> done, int seconds = 15)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await done(); await Task.Delay(25))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    public static Task Until(Func<bool> done, int seconds = 15) => Until(() => Task.FromResult(done()), seconds);
}
