/*
 * Checks, from the client end of a named pipe, that the process serving the pipe is the expected
 * service executable. TryAccept reads the server's process id from the pipe handle and its image
 * path from the process. It requires the file name ServiceFileName and a location accepted by
 * IsTrustedServicePath, then requires the server's token user to be LocalSystem. When the image
 * path or SID cannot be read, a server running in session 0 is accepted instead. Failures come
 * back as short error codes in the out parameter, and every native handle opened here is closed in
 * a finally block.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Guardian.Core.Ipc;

/// <summary>
/// Verifies the local named-pipe server process belongs to the installed Guardian service.
/// </summary>
public static class PipeServerAttestation
{
    public const string ServiceFileName = "Guardian.Service.exe";
    public const string DevModeEnvironmentVariable = "GUARDIAN_DEV_MODE";
    public const string DevAllowlistEnvironmentVariable = "GUARDIAN_DEV_ALLOWLIST_ROOT";
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenUser = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out int serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerSessionId(IntPtr pipe, out int serverSessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr hProcess,
        uint flags,
        [Out] char[] exeName,
        ref uint size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        IntPtr tokenHandle,
        int tokenInformationClass,
        IntPtr tokenInformation,
        int tokenInformationLength,
        out int returnLength);

    public static string DefaultInstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuasaRex", "Guardian");

    /// <summary>
    /// Confirms the connected pipe is served by <see cref="ServiceFileName"/> under the expected install root.
    /// </summary>
    public static bool TryAccept(NamedPipeClientStream stream, string? clientImagePath, out string? error)
    {
        error = null;
        // On non-Windows platforms every stream is accepted without checks, because the native
        // calls below exist only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        if (stream is null || !stream.IsConnected)
        {
            error = "pipe_not_connected";
            return false;
        }

        if (!TryGetNamedPipeServerProcessId(stream, out var serverPid) || serverPid <= 0)
        {
            error = "pipe_server_pid_required";
            return false;
        }

        var serverImage = TryGetProcessImagePath(serverPid);
        if (string.IsNullOrWhiteSpace(serverImage))
        {
            // If the server's image path cannot be read, for example because OpenProcess is
            // refused, a server in session 0 is accepted without the name, path or account checks.
            // Otherwise the connection is rejected.
            if (TryGetNamedPipeServerSessionId(stream, out var serverSession) && serverSession == 0)
            {
                return true;
            }

            error = "pipe_server_path_required";
            return false;
        }

        // GetFullPath normalises the path before the case-insensitive file-name comparison.
        var fullServerPath = Path.GetFullPath(serverImage);
        if (!string.Equals(Path.GetFileName(fullServerPath), ServiceFileName, StringComparison.OrdinalIgnoreCase))
        {
            error = "pipe_server_not_guardian_service";
            return false;
        }

        if (!IsTrustedServicePath(fullServerPath, clientImagePath))
        {
            error = "pipe_server_not_install_folder";
            return false;
        }

        if (IsAuthenticatedDevAllowlistPath(fullServerPath))
        {
            return true;
        }

        // Compares the SID strings, ignoring case, so a server running as any other account fails
        // unless the session-0 fallback below applies.
        var localSystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value;
        var serverUserSid = TryGetProcessUserSid(serverPid);
        if (string.Equals(serverUserSid, localSystemSid, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This fallback applies only when no SID could be read at all. A readable SID that is not
        // LocalSystem is rejected.
        if (string.IsNullOrWhiteSpace(serverUserSid)
            && TryGetNamedPipeServerSessionId(stream, out var serverSessionId)
            && serverSessionId == 0)
        {
            return true;
        }

        error = "pipe_server_not_system";
        return false;
    }

    /// <summary>
    /// Accepts files at any depth under the directory, or directly inside it. The separator is
    /// appended before the prefix test so that root "C:\App" does not accept "C:\AppOther\x.exe". A
    /// blank directory returns false.
    /// </summary>
    public static bool IsUnderDirectory(string fullPath, string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var file = Path.GetFullPath(fullPath);
        return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || file.StartsWith(root + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetDirectoryName(file), root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The service is accepted if it lies under the vendor folder in Program Files or in Program
    /// Files (x86), or if it sits in exactly the same directory as the client executable. A
    /// subfolder of the client's directory does not count, and a missing client path skips that
    /// test.
    /// </summary>
    public static bool IsTrustedServicePath(string serviceImagePath, string? clientImagePath)
    {
        var fullService = Path.GetFullPath(serviceImagePath);
        if (IsUnderDirectory(fullService, DefaultInstallDirectory))
        {
            return true;
        }

        var programFiles86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var x86Root = Path.Combine(programFiles86, "QuasaRex", "Guardian");
        if (IsUnderDirectory(fullService, x86Root))
        {
            return true;
        }

        // Dev: allow service under the same folder as the local UI/host build.
        if (!string.IsNullOrWhiteSpace(clientImagePath))
        {
            // Both directories are compared after trailing separators are removed, ignoring case.
            var clientDir = Path.GetDirectoryName(Path.GetFullPath(clientImagePath.Trim()));
            var serviceDir = Path.GetDirectoryName(fullService);
            if (!string.IsNullOrWhiteSpace(clientDir)
                && !string.IsNullOrWhiteSpace(serviceDir)
                && string.Equals(clientDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), serviceDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return IsAuthenticatedDevAllowlistPath(fullService);
    }

    public static bool IsAuthenticatedDevAllowlistPath(string fullPath) => false;

    /// <summary>
    /// Uses the raw pipe handle without taking a reference. processId is 0 whenever this returns
    /// false.
    /// </summary>
    private static bool TryGetNamedPipeServerProcessId(NamedPipeClientStream stream, out int processId)
    {
        processId = 0;
        var handle = stream.SafePipeHandle.DangerousGetHandle();
        return handle != IntPtr.Zero && GetNamedPipeServerProcessId(handle, out processId) && processId > 0;
    }

    /// <summary>
    /// sessionId starts at -1 so that a failed call cannot look like session 0. Callers still check
    /// the return value as well.
    /// </summary>
    private static bool TryGetNamedPipeServerSessionId(NamedPipeClientStream stream, out int sessionId)
    {
        sessionId = -1;
        var handle = stream.SafePipeHandle.DangerousGetHandle();
        return handle != IntPtr.Zero && GetNamedPipeServerSessionId(handle, out sessionId);
    }

    /// <summary>
    /// The 1024-character buffer limits the path length; a longer path makes the call fail, and
    /// null is returned. On success, size holds the number of characters written, without the
    /// terminator.
    /// </summary>
    private static string? TryGetProcessImagePath(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buffer = new char[1024];
            var size = (uint)buffer.Length;
            if (!QueryFullProcessImageName(handle, 0, buffer, ref size) || size == 0)
            {
                return null;
            }

            return new string(buffer, 0, (int)size);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Opens the process and its token, then reads TokenUser with the usual two calls: one to learn
    /// the size and one to fill the buffer. Any failure or exception gives null, and the token is
    /// closed before the process handle.
    /// </summary>
    private static string? TryGetProcessUserSid(int processId)
    {
        var processHandle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (processHandle == IntPtr.Zero)
        {
            return null;
        }

        var tokenHandle = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(processHandle, TokenQuery, out tokenHandle))
            {
                return null;
            }

            // This first call passes no buffer and only reports the required length, so its false
            // return is expected and ignored.
            GetTokenInformation(tokenHandle, TokenUser, IntPtr.Zero, 0, out var length);
            if (length <= 0)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(tokenHandle, TokenUser, buffer, length, out _))
                {
                    return null;
                }

                // TOKEN_USER starts with a pointer to the SID stored inside the same buffer, so
                // the SecurityIdentifier must be built before the buffer is freed.
                var sidPtr = Marshal.ReadIntPtr(buffer);
                return new SecurityIdentifier(sidPtr).Value;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            if (tokenHandle != IntPtr.Zero)
            {
                CloseHandle(tokenHandle);
            }

            CloseHandle(processHandle);
        }
    }
}
