/*
 * Holds development hooks that other code can consult; as written, every property returns null or
 * false and OnSignedIn does nothing, so each check against them takes the normal path.
 */
using System;
using System.Threading.Tasks;
using Gardanor.Api;

namespace Gardanor.Debugging;

/// <summary>
/// Hooks for driving the app during development. In this build every one of them is inert:
/// nothing is preset and signing in triggers nothing.
/// </summary>
public static class DevTools
{
    /// <summary>Called once a user has signed in.</summary>
    public static async void OnSignedIn(Graph.User user)
    {
        // Awaiting an already completed task finishes at once, so the method returns without doing
        // anything; being async void, it cannot be awaited by callers.
        await Task.CompletedTask;
    }

    /// <summary>A stream to play straight away.</summary>
    public static string? PlayUrl => null;

    /// <summary>A header to send with <see cref="PlayUrl"/>.</summary>
    public static string? PlayHeader => null;

    /// <summary>Whether to show the shell without signing in.</summary>
    public static bool ShellWithoutSignIn => false;

    /// <summary>Where to scroll a page to once it opens.</summary>
    public static double? Scroll => null;

    /// <summary>The sign-in step to open at.</summary>
    public static string? AuthStep => null;

    /// <summary>Whether to open the trailer.</summary>
    public static bool OpenTrailer => false;

    /// <summary>Whether to open the versions list.</summary>
    public static bool OpenVersions => false;

    /// <summary>Whether to start playing without a press.</summary>
    public static bool Autoplay => false;

    /// <summary>Whether to open the drawer.</summary>
    public static bool OpenDrawer => false;

    /// <summary>A client release to offer in place of the real one.</summary>
    public static ClientRelease? FakeRelease => null;

    /// <summary>Credentials to sign in with automatically.</summary>
    public static (string, string)? AutoSignIn => null;
}
