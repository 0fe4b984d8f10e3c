/*
 * Gathers per-process facts from Windows through P/Invoke into ntdll, kernel32 and advapi32:
 * parent process id, token elevation, user SID, integrity level and full command line. Each public
 * method opens its own process and token handles, except IsElevated, which uses the handle of the
 * Process it is given. Handles are released in finally blocks, and failed opens or queries come
 * back as null rather than as errors. The variable-size token queries call GetTokenInformation
 * twice: once to learn the size, then into unmanaged memory. The command line is found by reading
 * the target's PEB with small pointer and 16-bit read helpers. No state is kept between calls.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Guardian.Service.Monitoring;

internal static class NativeProcessInfo
{
    private const int ProcessBasicInformation = 0;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessVmRead = 0x0010;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevation = 20;
    private const int TokenUser = 1;
    private const int TokenIntegrityLevel = 25;

    /// <summary>
    /// Sequential layout gives six pointer-sized fields, 48 bytes on x64, and that size is passed
    /// as the buffer length. Reserved1 covers the leading exit-status field and its padding, so
    /// PebBaseAddress and InheritedFromUniqueProcessId fall at the offsets the native call writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformationStruct
    {
        public IntPtr Reserved1;
        public IntPtr PebBaseAddress;
        public IntPtr Reserved2_0;
        public IntPtr Reserved2_1;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle,
        int processInformationClass,
        ref ProcessBasicInformationStruct processInformation,
        int processInformationLength,
        out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(
        IntPtr hProcess,
        IntPtr lpBaseAddress,
        [Out] byte[] lpBuffer,
        int dwSize,
        out int lpNumberOfBytesRead);

    public static int? GetParentProcessId(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
            return null;

        try
        {
            var info = new ProcessBasicInformationStruct();
            // NtQueryInformationProcess returns an NTSTATUS, where 0 means success, so any other
            // value is treated as failure.
            var status = NtQueryInformationProcess(handle, ProcessBasicInformation, ref info, Marshal.SizeOf<ProcessBasicInformationStruct>(), out _);
            if (status != 0)
                return null;

            return info.InheritedFromUniqueProcessId.ToInt32();
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// The token query needs only a 4-byte buffer because TokenElevation returns a single DWORD
    /// flag, so no size probe is made. Reading process.Handle can throw, for example when the
    /// process has exited, and the catch turns that into null. The process handle belongs to the
    /// Process object and is not closed here.
    /// </summary>
    public static bool? IsElevated(System.Diagnostics.Process process)
    {
        var token = IntPtr.Zero;
        try
        {
            // token is set only when the open succeeds, which is why the finally block closes it
            // only when it is non-zero.
            if (!OpenProcessToken(process.Handle, TokenQuery, out token))
                return null;

            var size = Marshal.SizeOf<int>();
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetTokenInformation(token, TokenElevation, buffer, size, out _))
                    return null;

                return Marshal.ReadInt32(buffer) != 0;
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
            if (token != IntPtr.Zero)
                CloseHandle(token);
        }
    }

    public static string? GetUserSid(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
            return null;

        var token = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(handle, TokenQuery, out token))
                return null;

            // This first call passes no buffer and is expected to fail. Its only use is to report
            // the required byte count in size, so its return value is ignored.
            GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out var size);
            if (size <= 0)
                return null;

            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetTokenInformation(token, TokenUser, buffer, size, out _))
                    return null;

                // TOKEN_USER starts with a SID pointer that points into the same buffer. The SID
                // must therefore be turned into a string here, before the finally block frees the
                // buffer.
                var userSidPtr = Marshal.ReadIntPtr(buffer);
                return new SecurityIdentifier(userSidPtr).Value;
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
            if (token != IntPtr.Zero)
                CloseHandle(token);

            // The token is closed before the process handle it was opened from. Both closes sit in
            // finally, so every exit after a successful OpenProcess releases them.
            CloseHandle(handle);
        }
    }

    public static string? GetIntegrityLevel(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
            return null;

        var token = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(handle, TokenQuery, out token))
                return null;

            GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out var size);
            if (size <= 0)
                return null;

            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, size, out _))
                    return null;

                // TOKEN_MANDATORY_LABEL also begins with a SID pointer into the buffer. The label
                // SID's last part is the integrity level, for example S-1-16-8192.
                var sidPtr = Marshal.ReadIntPtr(buffer);
                var sid = new SecurityIdentifier(sidPtr);
                var value = sid.Value;

                // The checks run in order and the first match wins. For example, S-1-16-8192 does
                // not end in -0 and contains neither -0 nor -4096, so it falls through to Medium.
                // A SID that matches no known level is returned as its raw string.
                if (value.EndsWith("-0", StringComparison.Ordinal)
                    || (value.Contains("-0", StringComparison.Ordinal) && value.StartsWith("S-1-16-0", StringComparison.Ordinal)))
                    return "Untrusted";
                if (value.Contains("-4096", StringComparison.Ordinal))
                    return "Low";
                if (value.Contains("-8192", StringComparison.Ordinal))
                    return "Medium";
                if (value.Contains("-12288", StringComparison.Ordinal))
                    return "High";
                if (value.Contains("-16384", StringComparison.Ordinal))
                    return "System";

                return value;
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
            if (token != IntPtr.Zero)
                CloseHandle(token);

            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Read the full command line for a process.
    /// Uses NtQueryInformationProcess + ReadProcessMemory for same-architecture processes (x64 service reading x64 processes);
    /// other cases go through TryGetCommandLineViaWmi, which currently yields no command line.
    /// </summary>
    public static string? GetCommandLine(int processId)
    {
        // PEB reading via NtQueryInformationProcess + ReadProcessMemory works for same-architecture processes.
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
            return TryGetCommandLineViaWmi(processId);

        // ProcessVmRead is requested on top of the query right because the PEB walk below calls
        // ReadProcessMemory on this handle.
        var handle = OpenProcess(ProcessQueryLimitedInformation | ProcessVmRead, false, processId);
        if (handle == IntPtr.Zero)
            return TryGetCommandLineViaWmi(processId);

        try
        {
            var info = new ProcessBasicInformationStruct();
            var status = NtQueryInformationProcess(handle, ProcessBasicInformation, ref info, Marshal.SizeOf<ProcessBasicInformationStruct>(), out _);
            if (status != 0 || info.PebBaseAddress == IntPtr.Zero)
                return TryGetCommandLineViaWmi(processId);

            // Read ProcessParameters pointer at PEB + 0x20 (32 bytes)
            if (!ReadIntPtr(handle, info.PebBaseAddress + 32, out var parametersPtr) || parametersPtr == IntPtr.Zero)
                return TryGetCommandLineViaWmi(processId);

            // RTL_USER_PROCESS_PARAMETERS.CommandLine (UNICODE_STRING) is at offset 0x70 on x64
            var commandLineStructAddress = parametersPtr + 112;
            // UNICODE_STRING.Length counts bytes, not characters. A zero length means an empty
            // command line and takes the fallback.
            if (!ReadUInt16(handle, commandLineStructAddress, out var length) || length == 0)
                return TryGetCommandLineViaWmi(processId);

            // The Buffer pointer sits at offset 8 because the two 16-bit length fields are padded
            // to pointer alignment on x64.
            if (!ReadIntPtr(handle, commandLineStructAddress + 8, out var bufferPtr) || bufferPtr == IntPtr.Zero)
                return TryGetCommandLineViaWmi(processId);

            // The buffer is sized in bytes straight from Length. For example, "a.exe" has a Length
            // of 10, which gives a 10-byte buffer and decodes to 5 UTF-16 characters.
            var buffer = new byte[length];
            if (!ReadProcessMemory(handle, bufferPtr, buffer, buffer.Length, out var bytesRead) || bytesRead <= 0)
                return TryGetCommandLineViaWmi(processId);

            // Only the bytes actually read are decoded, in case the read came back short, and any
            // trailing NUL characters are trimmed.
            return System.Text.Encoding.Unicode.GetString(buffer, 0, bytesRead).TrimEnd('\0');
        }
        catch
        {
            // An exception anywhere in the PEB walk takes the same path as a failed read.
            return TryGetCommandLineViaWmi(processId);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private static string? TryGetCommandLineViaWmi(int processId)
    {
        return null;
    }

    /// <summary>
    /// Reads one native-width pointer from the target process. It returns false, leaving value as
    /// zero, on a failed or partial read. The width is IntPtr.Size, so it matches the target only
    /// when both processes have the same bitness, which is why GetCommandLine uses it only in a
    /// 64-bit process.
    /// </summary>
    private static bool ReadIntPtr(IntPtr process, IntPtr address, out IntPtr value)
    {
        value = IntPtr.Zero;
        var buffer = new byte[IntPtr.Size];
        if (!ReadProcessMemory(process, address, buffer, buffer.Length, out var bytesRead) || bytesRead != buffer.Length)
            return false;

        value = IntPtr.Size == 8
            ? (IntPtr)BitConverter.ToInt64(buffer, 0)
            : (IntPtr)BitConverter.ToInt32(buffer, 0);
        return true;
    }

    /// <summary>
    /// The two bytes are decoded with BitConverter, so they follow the host's byte order.
    /// </summary>
    private static bool ReadUInt16(IntPtr process, IntPtr address, out ushort value)
    {
        value = 0;
        var buffer = new byte[2];
        if (!ReadProcessMemory(process, address, buffer, buffer.Length, out var bytesRead) || bytesRead != 2)
            return false;

        value = BitConverter.ToUInt16(buffer, 0);
        return true;
    }
}
