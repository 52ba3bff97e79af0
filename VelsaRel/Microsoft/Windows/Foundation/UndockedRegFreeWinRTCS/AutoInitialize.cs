/*
 * Records the app's base directory and process id in process-wide environment variables, then has
 * native code make sure the Windows App Runtime is loaded. It runs from the module initializer, so
 * it runs before the app's own code. The variables are set first so they are already in place when
 * WindowsAppRuntime_EnsureIsLoaded runs.
 */
using global::System;
using global::System.Globalization;
using global::System.Reflection.Metadata;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using global::System.Globalization;
    using global::System.Runtime.CompilerServices;

    // This class is for accessing the WindowsAppSDK to ensure that WindowsAppRuntime_EnsureIsLoaded is available
    internal class AutoInitialize
    {
        // The 'Environment.SetEnvironmentVariable' will set the environment variable for the entire process.
        // We need this to ensure when coreclr.dll/hostfxr.dll/hostpolicy.dll are used for loading Microsoft.WindowsAppRuntime.Bootstrap.Net.dll
        // those DLL’s are loaded from the same directory and avoiding the DLL load error.
        internal static void AccessWindowsAppSDK()
        {
            // AppContext.BaseDirectory is the folder the app's assemblies were loaded from.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // The invariant culture keeps the process id as plain digits, whatever the user's
            // locale settings are.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", global::System.Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            /*
            * It will call the WindowsAppSDK to ensure all the required dependencies are available.
            */
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
