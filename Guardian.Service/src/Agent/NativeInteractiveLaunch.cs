/*
 * Starts an executable inside a given Windows session as that session's logged-on user. It takes
 * the session user's token, duplicates it as a primary token, builds that user's environment
 * block, and calls CreateProcessAsUser on the interactive desktop. Each failing step returns a
 * short error code through Fail, which also logs the Win32 error. The finally block releases the
 * tokens and the environment block on success and on failure. The new process's handles are closed
 * at once, so the caller gets only a bool and an error code.
 */
using System.Runtime.InteropServices;

namespace Guardian.Service.Agent;

/// <summary>Starts a process as the user logged on to a WTS session, on winsta0\default. Windows only.</summary>
public static class NativeInteractiveLaunch
{
    /// <summary>
    /// Asks DuplicateTokenEx for the most access the calling service may have on the new token.
    /// </summary>
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    /// <summary>
    /// The duplicate is made a primary token, the kind CreateProcessAsUser takes.
    /// </summary>
    private const int TokenPrimary = 1;
    /// <summary>
    /// Tells CreateProcessAsUser that the environment block is UTF-16. It is passed only when
    /// CreateEnvironmentBlock actually produced a block.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>
    /// Field order and sizes must match the Win32 STARTUPINFOW layout. The Unicode charset makes
    /// the string fields marshal as wide strings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existing, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, string? commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static bool TryCreateProcessAsUser(int sessionId, string path, out string error, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            error = "interactive_session_launch_requires_windows";
            return false;
        }

        // All three start at zero so the finally block frees only what was actually obtained.
        IntPtr userToken = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(sessionId, out userToken))
                return Fail("wts_query_user_token_failed", out error, logger, sessionId);
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary))
                return Fail("duplicate_token_failed", out error, logger, sessionId);
            // A missing user environment is not fatal. The block stays zero and a null environment
            // is passed, so the child gets the calling process's environment instead of the
            // user's.
            if (!CreateEnvironmentBlock(out environment, primary, false))
                environment = IntPtr.Zero;

            // cb must hold the marshalled struct size. The desktop name places the window on the
            // interactive desktop of that session.
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // The command line is the path in quotes, so a path with spaces stays one argument.
            // Handles are not inherited, and the working directory is the executable's folder.
            if (!CreateProcessAsUser(primary, path, "\"" + path + "\"", IntPtr.Zero, IntPtr.Zero, false,
                    environment == IntPtr.Zero ? 0 : CreateUnicodeEnvironment, environment,
                    Path.GetDirectoryName(path), ref startup, out var process))
                return Fail("create_process_as_user_failed", out error, logger, sessionId);

            // Closing these handles does not end the child; only its pid is kept, for the log.
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            logger.LogInformation("Started {Path} in session {SessionId} pid={Pid}", path, sessionId, process.dwProcessId);
            error = "";
            return true;
        }
        finally
        {
            // Cleanup runs in reverse order of acquisition and skips anything still zero.
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    /// <summary>
    /// This must be called right after the failing P/Invoke, because the Win32 error it logs is the
    /// one captured by SetLastError, and any later interop call can overwrite it.
    /// </summary>
    private static bool Fail(string code, out string error, ILogger logger, int sessionId)
    {
        error = code;
        logger.LogWarning("Agent launch in session {SessionId} failed: {Error} (win32={Win32})",
            sessionId, code, Marshal.GetLastWin32Error());
        return false;
    }
}
