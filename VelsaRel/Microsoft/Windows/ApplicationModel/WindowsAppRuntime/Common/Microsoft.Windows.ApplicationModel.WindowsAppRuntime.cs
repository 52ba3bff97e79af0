/*
 * Hooks Windows App SDK setup into module loading, so no code has to call it explicitly.
 */
using global::System;
using global::System.Runtime.InteropServices;
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    class AutoInitialize
    {
        /// <summary>
        /// The runtime calls this once, when the module first loads.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
