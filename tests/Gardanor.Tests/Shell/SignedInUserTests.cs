// The signed-in shell's models (job 1): a Graph.User built as MainWindow.BuildUser builds it, whose
// account, files, library and 18+ refreshes bring back what this user saved earlier.
using Gardanor.Api;
using Gardanor.Play;

using static Gardanor.Tests.Waiting;

namespace Gardanor.Tests.Shell;

public class SignedInUserTests
{
    [Fact]
    public async Task AFreshUserRefreshesIntoWhatTheAccountHolds()
    {
        await TestUser.SignInAsync();
        UiContext.Install();
        var earlier = new Graph.User();
        await earlier.Account.LinkAsync(DebridService.Torbox, "a-working-key-of-thirty-characters");
        await earlier.Files.AddMagnetAsync($"magnet:?xt=urn:btih:{new string('b', 40)}&dn=The.Lantern.Keeper.2024.1080p");
        await earlier.Adult.UpdateAsync(enabled: true);
        await earlier.Library.RefreshAsync();
        earlier.Library.ToggleFavorite(MediaCategory.Movies, 1001);
        await Until(async () => (await Graph.Api.GetLibrary()).Favorites.Count == 1);

        // The next launch: BuildUser makes a new User and starts these refreshes.
        var user = new Graph.User();
        await Task.WhenAll(user.Account.RefreshAsync(), user.Files.RefreshAsync(), user.Library.RefreshAsync(), user.Adult.RefreshAsync());

        Assert.Equal([DebridService.Torbox], user.Account.ServiceOrder);
        Assert.NotNull(user.Files.AddedFor(new PlayTarget(MediaCategory.Movies, 1001, "The Lantern Keeper")));
        Assert.True(user.Library.IsFavorite(MediaCategory.Movies, 1001));
        Assert.True(user.Adult.On);
        Assert.Same(user.Downloads, user.Player.Downloads);
    }
}
