/*
 * Stands in for the sign-in service's mailer. A code it would email (sign-up, sign-in, recovery) is
 * written to the console, where a person reads it, and kept here, where tests read it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GardanorStandIn;

public static class Mailbox
{
    /// <summary>One mailed code: what it is for and until when it works.</summary>
    private sealed record Letter(string Purpose, string Code, DateTimeOffset Expires);

    /// <summary>The newest letter per lower-cased address; a new one replaces the old, as a resend does.</summary>
    private static readonly ConcurrentDictionary<string, Letter> Letters = new();

    /// <summary>How long a mailed code works.</summary>
    public static TimeSpan Lifetime { get; set; } = TimeSpan.FromMinutes(60);

    /// <summary>"Mails" a fresh six-digit code for purpose (signup, email, recovery) and returns it.</summary>
    public static string Send(string email, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Letters[email.ToLowerInvariant()] = new Letter(purpose, code, DateTimeOffset.UtcNow + Lifetime);
        Console.WriteLine($"[mail] to {email}: your Gardanor {purpose} code is {code}");
        return code;
    }

    /// <summary>The last code mailed to email, or null when none was.</summary>
    public static string LastCode(string email) =>
        Letters.TryGetValue(email.ToLowerInvariant(), out var letter) ? letter.Code : null;

    /// <summary>Spends the code when it is the live one for this address and purpose.</summary>
    public static bool Take(string email, string purpose, string code)
    {
        var key = email.ToLowerInvariant();
        if (!Letters.TryGetValue(key, out var letter) || letter.Purpose != purpose || letter.Code != code
            || letter.Expires < DateTimeOffset.UtcNow) return false;
        return Letters.TryRemove(new KeyValuePair<string, Letter>(key, letter));
    }
}
