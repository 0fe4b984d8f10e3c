/*
 * Declares a P/Invoke into Microsoft.WindowsAppRuntime.dll for its
 * WindowsAppRuntime_EnsureIsLoaded export, which returns an int.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
