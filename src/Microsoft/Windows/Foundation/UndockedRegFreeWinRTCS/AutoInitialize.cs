/*
 * Sets two environment variables naming the app's base directory and process id, then calls a
 * native routine that loads the Windows App SDK runtime.
 */
using System.Globalization;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
