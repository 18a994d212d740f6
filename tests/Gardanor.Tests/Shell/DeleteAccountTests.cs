// Deleting the account (job 8) as the account menu's dialog does it: DELETE /v1/me, then the local
// session is dropped.
using Gardanor.Api;
using Gardanor.Auth;

namespace Gardanor.Tests.Shell;

public class DeleteAccountTests
{
    [Fact]
    public async Task DeletingTheAccountRemovesItsDataAndDropsTheSession()
    {
        var email = await TestUser.SignInAsync();
        await Graph.Api.LinkDebridAccount(new LinkDebridAccountBody { Token = "a-working-key-of-thirty-characters" }, DebridService.Torbox);
        await Graph.Api.SaveProgress(new SaveProgressBody { Category = MediaCategory.Movies, TmdbId = 1001, PositionSeconds = 600, DurationSeconds = 6000 });

        var deleted = (await Graph.Api.DeleteMe()).Deleted;
        Graph.Auth.SignOutLocally();

        Assert.Equal((1, 1), (deleted["debridAccounts"], deleted["progress"]));
        Assert.False(Graph.Auth.InApp);
        Assert.Null(await Graph.Auth.AccessTokenAsync());
        // The sign-in went with the data: the password opens nothing now.
        await Assert.ThrowsAsync<AuthException>(() => Graph.Auth.SignInAsync(email, TestUser.Password));
    }
}
