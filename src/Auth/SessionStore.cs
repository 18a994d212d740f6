/*
 * Persists the signed-in session as a single file in the app's data directory. The record is
 * serialized to JSON, encrypted with DPAPI for the current Windows user plus fixed entropy, and
 * then written. Read reverses these steps and turns any failure into null, so callers treat a
 * missing or undecryptable file as signed out. Clear deletes the file.
 */
namespace Gardanor.Auth;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The whole session — access and refresh token — encrypts together with DPAPI,
/// so neither ever lands on disk in plain text.
/// </summary>
public static class SessionStore
{
    // A fixed opaque string, not a secret — its only job is to bind the blob to
    // "Gardanor" so another app running as this user cannot simply call DPAPI and
    // read THIS session. It is compiled in; it never leaves this machine.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("app.gardanor.session");
    private static string FilePath => Path.Combine(AppConfig.DataDirectory, "session.bin");

    public static StoredSession Read()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return null;
            var bytes = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(FilePath), Entropy,
                                                DataProtectionScope.CurrentUser);
            // A payload of JSON null also deserializes to null and reaches the caller the same way
            // as a missing file.
            return JsonSerializer.Deserialize<StoredSession>(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception)
        {
            return null; // unreadable (profile change, corruption) ⇒ act signed out
        }
    }

    public static void Write(StoredSession session)
    {
        // DPAPI is Windows-only, where the app runs; elsewhere (the tests on Linux) the session
        // lives in memory only, and Read finds no file.
        if (!OperatingSystem.IsWindows()) return;
        // Creates the directory on the first write; this does nothing when it already exists.
        Directory.CreateDirectory(AppConfig.DataDirectory);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy,
                                          DataProtectionScope.CurrentUser);
        // The blob is written to a temp file and then moved over the old file. A failure mid-write
        // therefore leaves the previous session file whole rather than a truncated blob.
        var temp = FilePath + ".tmp";
        System.IO.File.WriteAllBytes(temp, bytes);
        System.IO.File.Move(temp, FilePath, overwrite: true);
    }

    public static void Clear()
    {
        try { System.IO.File.Delete(FilePath); }
        catch (IOException) { } // already gone ⇒ already signed out
    }
}

/// <summary>Plain JSON *inside* the DPAPI blob — no discriminator, no binary format to break on upgrade.</summary>
public sealed record StoredSession(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    string UserId,
    string Email,
    bool Recovering = false);
