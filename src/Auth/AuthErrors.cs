/*
 * Carries sign-in failures as an exception with a code and an HTTP-style status, and turns any
 * failure into a sentence for the viewer. Message checks in order: an AuthException whose code is
 * in the table gets the table text. One with an unknown or null code gets its own message, and any
 * other exception gets a generic line. NormalizeCode pulls digits out of pasted text and caps them
 * at six for the code entry.
 */
using System.Text.RegularExpressions;

namespace Gardanor.Auth;

/// <summary>The failure shape raised by <see cref="AuthModel"/>, with Supabase's stable error code.</summary>
public sealed class AuthException : Exception
{
    /// <summary>
    /// Status is 0 when the caller gives none.
    /// </summary>
    public AuthException(string code, string message, int status = 0) : base(message)
    {
        Code = code;
        Status = status;
    }

    public string Code { get; }

    public int Status { get; }
}

/// <summary>
/// Turns an auth failure into a sentence a viewer can act on, never a status line or a code.
/// The codes are the stable identifiers Supabase returns on every error, so the wording does
/// not shift when the server reports the same condition with a different message.
/// </summary>
public static partial class AuthErrors
{
    /// <summary>
    /// Several codes share one sentence. Keys use the default comparer, so a code must match
    /// exactly, including case.
    /// </summary>
    static readonly Dictionary<string, string> Messages = new()
    {
        ["invalid_credentials"] = "That email and password don’t match. Try again, or email yourself a code.",
        ["user_already_exists"] = "This email already has an account. Sign in instead.",
        ["email_exists"] = "This email already has an account. Sign in instead.",
        ["weak_password"] = "Pick a longer password: at least 8 characters.",
        ["otp_expired"] = "That code is wrong or has expired. Check the newest email, or send a new code.",
        ["over_email_send_rate_limit"] = "Too many emails in a short time. Wait a minute, then try again.",
        ["over_request_rate_limit"] = "Too many attempts. Wait a minute, then try again.",
        ["email_address_invalid"] = "That email address doesn’t look right.",
        ["signup_disabled"] = "New accounts are closed for now.",
        ["same_password"] = "That’s your current password. Pick a new one.",
        ["user_banned"] = "This account is suspended.",
        ["provider_disabled"] = "This sign-in option is not set up yet. Use email for now.",
        ["bad_oauth_state"] = "Sign-in was interrupted. Try again.",
        ["bad_oauth_callback"] = "Sign-in was interrupted. Try again.",
        ["flow_state_expired"] = "Sign-in took too long. Try again.",
        ["flow_state_not_found"] = "Sign-in was interrupted. Try again.",
    };

    /// <summary>The sentence to show, for a failure of any kind.</summary>
    public static string Message(Exception failure) => failure is AuthException auth && auth.Code is { } code && Messages.TryGetValue(code, out string text)
        ? text
        : failure is AuthException known ? known.Message : "Something went wrong. Try again.";

    /// <summary>
    /// Matches any single character that is not a decimal digit, so spaces, dashes and letters are
    /// all removed.
    /// </summary>
    [GeneratedRegex(@"\D")]
    private static partial Regex NonDigits();

    /// <summary>
    /// Reads a digit run out of pasted text, which a boxed entry needs before it can show
    /// anything: a copied code sometimes arrives with a space or a dash in it.
    /// </summary>
    public static string NormalizeCode(string input)
    {
        // "12-34 56" becomes "123456", and an input with no digits becomes an empty string.
        string digits = NonDigits().Replace(input, "");
        // Longer runs keep only their first six digits, so "1234567" gives "123456".
        return digits.Length <= 6 ? digits : digits[..6];
    }
}
