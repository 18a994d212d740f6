// Job 2 (create an account, confirm it by code) as issue 4's stand-in serves it, and the backend
// answering the signed-in user.
using Gardanor.Auth;

namespace Gardanor.Tests;

public class SignUpTests
{
    [Fact]
    public async Task ASignedUpUserIsSignedInAndTheBackendAnswersThem()
    {
        var email = await TestUser.SignInAsync();

        Assert.True(Graph.Auth.InApp);
        Assert.Equal(email, Graph.Auth.Email);
        var me = await Graph.Api.GetMe();
        Assert.Equal(Graph.Auth.UserId, me.Id);
        Assert.Equal(email, me.Email);
        Assert.Empty(me.DebridAccounts);
    }

    [Fact]
    public async Task AWrongCodeLeavesTheNewAccountSignedOut()
    {
        Graph.Auth.SignOutLocally();
        var email = $"user-{Guid.NewGuid():N}@gardanor.test";
        Assert.True(await Graph.Auth.SignUpAsync(email, TestUser.Password));
        var wrong = ((int.Parse(GardanorStandIn.Mailbox.LastCode(email)) + 1) % 1_000_000).ToString("D6");

        var failure = await Assert.ThrowsAsync<AuthException>(() => Graph.Auth.VerifyCodeAsync(email, wrong, CodePurpose.Signup));

        Assert.Equal("otp_expired", failure.Code);
        Assert.False(Graph.Auth.InApp);
        await Assert.ThrowsAsync<AuthException>(() => Graph.Auth.SignInAsync(email, TestUser.Password));
    }
}
