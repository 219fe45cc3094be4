/*
 * Points the Windows App SDK runtime at the app's own base directory, then makes sure that runtime
 * is loaded into the process.
 */
using System;
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
