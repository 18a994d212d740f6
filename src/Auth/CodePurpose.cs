/*
 * Names what an emailed code confirms, which decides the type AuthModel sends to verify and resend.
 */
namespace Gardanor.Auth;

public enum CodePurpose
{
    /// <summary>A new account's email address.</summary>
    Signup,
    /// <summary>A sign-in without a password.</summary>
    Email,
    /// <summary>A forgotten password.</summary>
    Recovery,
}
