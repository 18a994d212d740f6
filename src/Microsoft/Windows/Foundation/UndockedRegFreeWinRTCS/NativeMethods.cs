/*
 * The Windows App SDK runtime export that AutoInitialize calls. Calling it makes the loader bring
 * in Microsoft.WindowsAppRuntime.dll at start, which is all it is for.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    /// <summary>Does nothing but return S_OK; the load it causes is the point.</summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
