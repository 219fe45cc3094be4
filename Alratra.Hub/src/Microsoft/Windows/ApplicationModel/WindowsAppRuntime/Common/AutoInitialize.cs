/*
 * Runs once, when the module loads and before any of its other code, to start the Windows App SDK
 * loader.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{

    using System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }   
    }

}
