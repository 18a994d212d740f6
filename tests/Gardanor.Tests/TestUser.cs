// Signs a fresh user up and in through the app's own sign-in (Graph.Auth) against the stand-in, reading
// the confirmation code the stand-in "mailed"; Graph.Api calls then carry that user's token.
using Gardanor.Auth;

namespace Gardanor.Tests;

public static class TestUser
{
    public const string Password = "stand-in-password";

    /// <summary>Signs up a new random address, confirms it with the mailed code, and returns it.</summary>
    public static async Task<string> SignInAsync()
    {
        var email = $"user-{Guid.NewGuid():N}@gardanor.test";
        Assert.True(await Graph.Auth.SignUpAsync(email, Password));
        await Graph.Auth.VerifyCodeAsync(email, GardanorStandIn.Mailbox.LastCode(email), CodePurpose.Signup);
        return email;
    }
}
