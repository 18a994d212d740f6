// Every way into a session through Graph.Auth as SignInView drives it, against the stand-in's
// sign-in service: sign-up with its code, password, emailed code, recovery, refresh and sign-out,
// and the browser sign-in's provider buttons (its PKCE hop opens the browser, which needs Windows).
using Gardanor.Api;
using Gardanor.Auth;
using GardanorStandIn;

namespace Gardanor.Tests.Auth;

public class AuthTests
{
    static AuthModel Auth => Graph.Auth;

    static string NewEmail() => $"auth-{Guid.NewGuid():N}@example.test";

    /// <summary>Signs a new account up, confirms it with the mailed code, and signs out again.</summary>
    static async Task<string> AccountAsync()
    {
        var email = await TestUser.SignInAsync();
        await Auth.SignOutAsync();
        return email;
    }

    [Fact]
    public async Task ANewAccountIsConfirmedByItsCodeThenSignsInWithItsPassword()
    {
        var email = await TestUser.SignInAsync();
        Assert.True(Auth.InApp);
        Assert.Equal(email, Auth.Email);
        var me = await Graph.Api.GetMe();
        Assert.Equal((Auth.UserId, email), (me.Id, me.Email));

        await Auth.SignOutAsync();
        await Auth.SignInAsync(email, TestUser.Password);
        Assert.True(Auth.InApp);
        Assert.Equal(email, (await Graph.Api.GetMe()).Email);
    }

    [Fact]
    public async Task SignInWithAnEmailedCode()
    {
        var email = NewEmail();
        await Auth.SendSignInCodeAsync(email);
        await Auth.ResendCodeAsync(email, CodePurpose.Email);
        // Pasted with a space in it, the code is cleaned as the sign-in view cleans it.
        var code = Mailbox.LastCode(email);
        await Auth.VerifyCodeAsync(email, AuthErrors.NormalizeCode(code[..3] + " " + code[3..]), CodePurpose.Email);
        Assert.True(Auth.InApp);
        Assert.Equal(email, (await Graph.Api.GetMe()).Email);
    }

    [Fact]
    public async Task RecoveryHoldsTheGateUntilANewPasswordIsSet()
    {
        var email = await AccountAsync();
        await Auth.SendResetCodeAsync(email);
        await Auth.VerifyCodeAsync(email, Mailbox.LastCode(email), CodePurpose.Recovery);
        // Signed in, but kept out of the app until a password is picked or skipped.
        Assert.Equal(AuthModel.AuthState.SignedIn, Auth.State);
        Assert.False(Auth.InApp);

        await Auth.SetNewPasswordAsync("new-password");
        Assert.True(Auth.InApp);
        await Auth.SignOutAsync();
        await Assert.ThrowsAsync<AuthException>(() => Auth.SignInAsync(email, TestUser.Password));
        await Auth.SignInAsync(email, "new-password");
        Assert.True(Auth.InApp);
    }

    [Fact]
    public async Task EachRefusalGivesTheSentenceForIt()
    {
        var email = await AccountAsync();
        var taken = await Assert.ThrowsAsync<AuthException>(() => Auth.SignUpAsync(email, "another-password"));
        Assert.Equal("This email already has an account. Sign in instead.", AuthErrors.Message(taken));

        var wrongPassword = await Assert.ThrowsAsync<AuthException>(() => Auth.SignInAsync(email, "wrong-password"));
        Assert.Equal("That email and password don’t match. Try again, or email yourself a code.", AuthErrors.Message(wrongPassword));

        await Auth.SendResetCodeAsync(email);
        var wrong = Mailbox.LastCode(email) == "000000" ? "111111" : "000000";
        var wrongCode = await Assert.ThrowsAsync<AuthException>(() => Auth.VerifyCodeAsync(email, wrong, CodePurpose.Recovery));
        Assert.Equal("That code is wrong or has expired. Check the newest email, or send a new code.", AuthErrors.Message(wrongCode));
        // A failed recovery code lowers the gate it raised.
        Assert.False(Auth.Recovering);
        Assert.False(Auth.InApp);
    }

    [Fact]
    public async Task ATokenNearExpiryIsRefreshedAndARefusedRefreshSignsOut()
    {
        var email = await AccountAsync();
        // Tokens that live 30 seconds are inside the model's one-minute margin from the start.
        GardanorStandIn.Auth.TokenSeconds = 30;
        try
        {
            await Auth.SignInAsync(email, TestUser.Password);
            var first = await Auth.AccessTokenAsync();
            var second = await Auth.AccessTokenAsync();
            Assert.NotEqual(first, second);
            Assert.Equal(email, (await Graph.Api.GetMe()).Email);

            // Signing out on another device ends every session, this one's refresh token too.
            var elsewhere = new AuthModel();
            await elsewhere.SignInAsync(email, TestUser.Password);
            await elsewhere.SignOutAsync();
            Assert.Null(await Auth.AccessTokenAsync());
            Assert.Equal(AuthModel.AuthState.SignedOut, Auth.State);
        }
        finally { GardanorStandIn.Auth.TokenSeconds = 3600; }
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        await TestUser.SignInAsync();
        await Auth.SignOutAsync();
        Assert.False(Auth.InApp);
        Assert.Null(Auth.Email);
        Assert.Null(await Auth.AccessTokenAsync());
        var ex = await Assert.ThrowsAsync<ApiException>(() => Graph.Api.GetMe());
        Assert.Equal(401, ex.Status);
    }

    [Theory]
    [InlineData("facebook,google", "google,facebook")]
    [InlineData("apple,facebook", "facebook")]
    public async Task BrowserSignInOffersTheAppsProvidersTheServiceTurnsOn(string on, string offered)
    {
        var before = GardanorStandIn.Auth.Providers;
        GardanorStandIn.Auth.Providers = on.Split(',', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // A new model asks afresh; one model keeps its first answer.
            Assert.Equal(offered, string.Join(",", await new AuthModel().EnabledProvidersAsync()));
        }
        finally { GardanorStandIn.Auth.Providers = before; }
    }
}
