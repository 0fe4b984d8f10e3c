using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Guardian.Service;

/// <summary>
/// Windows session/shutdown checks that must run without extra service dependencies.
/// </summary>
[SuppressMessage(
    "Interoperability",
    "CA5392:Use DefaultDllImportSearchPaths attribute for P/Invokes",
    Justification = "GetSystemMetrics lives in user32 already loaded in LocalSystem/Session-0 service processes; LOAD_LIBRARY_SEARCH_SYSTEM32 adds nothing here.")]
public static class WindowsPowerState
{
    /// <summary>SM_SHUTTINGDOWN — nonzero once Windows begins full system shutdown.</summary>
    private const int SmShuttingDown = 0x2000;

    /// <summary>Set by <see cref="MarkShuttingDown"/> on the SCM stop path.</summary>
    private static int _scmShutdown;

    /// <summary>
    /// Resolved only on Windows; IsShuttingDown checks the OS before calling it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Records that an SCM stop has begun.</summary>
    public static void MarkShuttingDown() =>
        Interlocked.Exchange(ref _scmShutdown, 1);

    /// <summary>True once SCM stop, Environment shutdown, or Windows SM_SHUTTINGDOWN fires.</summary>
    public static bool IsShuttingDown()
    {
        // The SCM flag is checked first so a requested stop is seen without a native call.
        if (Volatile.Read(ref _scmShutdown) != 0)
            return true;

        // Covers process shutdown that did not come through MarkShuttingDown.
        if (Environment.HasShutdownStarted)
            return true;

        if (!OperatingSystem.IsWindows())
            return false;

        // Any failure of the native call is treated as not shutting down, so the check never
        // throws.
        try
        {
            return GetSystemMetrics(SmShuttingDown) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the one-way flag; outside this method the flag only ever goes from 0 to 1.
    /// </summary>
    internal static void ResetShuttingDownForTests() =>
        Interlocked.Exchange(ref _scmShutdown, 0);
}
