// The update check (job 10) against the stand-in's Windows release: offered only when newer,
// required below its minimum version, and toasted once per version.
using Gardanor.Data;

namespace Gardanor.Tests.Shell;

public class UpdateCheckTests
{
    /// <summary>The release the stand-in's GET /v1/clients/windows answers from now on.</summary>
    static void Offer(string latest, string min) =>
        (GardanorStandIn.Account.LatestVersion, GardanorStandIn.Account.MinVersion) = (latest, min);

    [Theory]
    [InlineData("1.0.0", "0.9.0", null, false)]
    [InlineData("7.1.0", "0.9.0", "7.1.0", false)]
    [InlineData("7.2.0", "1.0.1", "7.2.0", true)]
    public async Task OffersOnlyANewerReleaseAndRequiresItBelowTheMinimum(string latest, string min, string? offered, bool required)
    {
        await TestUser.SignInAsync();
        Offer(latest, min);
        var check = new UpdateCheck();
        await WithToastsAsync(toasts => check.RunAsync(Graph.Api, toasts));
        Assert.Equal(offered, check.Latest);
        Assert.Equal(required, check.Required);
    }

    [Fact]
    public async Task AnOptionalUpdateToastsOncePerVersion()
    {
        await TestUser.SignInAsync();
        var version = $"8.{Random.Shared.Next(1000)}.0";
        Offer(version, "0.1.0");
        var shown = await WithToastsAsync(toasts => new UpdateCheck().RunAsync(Graph.Api, toasts));
        var again = await WithToastsAsync(toasts => new UpdateCheck().RunAsync(Graph.Api, toasts));
        Assert.Equal($"Gardanor {version} is out", shown?.Message);
        Assert.Null(again);
    }

    /// <summary>Runs a check with its own toasts, on a SynchronizationContext as the UI thread has one.</summary>
    static async Task<ToastCenter.Toast?> WithToastsAsync(Func<ToastCenter, Task> run)
    {
        UiContext.Install();
        var toasts = new ToastCenter();
        await run(toasts);
        return toasts.Current;
    }
}
