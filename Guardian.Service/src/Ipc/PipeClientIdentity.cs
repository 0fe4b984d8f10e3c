using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Guardian.Service.Ipc;

public static class PipeClientIdentity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out int clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(IntPtr pipe, out int clientSessionId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(IntPtr socket, int level, int optionName, int[] optionValue, ref uint optionLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint flags, [Out] char[] exeName, ref uint size);

    /// <summary>
    /// The pipe peer as the OS reports it. On Windows: process, session, image and token user SID.
    /// Elsewhere: the socket's peer credentials (SO_PEERCRED), /proc/&lt;pid&gt;/exe, and the peer's
    /// user name in place of a SID; no session.
    /// </summary>
    public static PipeClientProcessEvidence Observe(NamedPipeServerStream server, ILogger logger)
    {
        // Any failure yields all-null evidence instead of throwing.
        try
        {
            var handle = server.SafePipeHandle.DangerousGetHandle();
            if (!OperatingSystem.IsWindows())
            {
                string? user = null;
                try
                {
                    user = server.GetImpersonationUserName();
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Pipe peer user name unavailable");
                }

                // Sized for the peer-credential layout of pid, uid and gid as three ints, so the
                // length is 12 bytes.
                var cred = new int[3];
                var length = (uint)(cred.Length * sizeof(int));
                // Only the pid is used; a failed call or a pid of 0 or below leaves it null, and
                // then no image lookup follows.
                int? pid = getsockopt(handle, SolSocket, SoPeerCred, cred, ref length) == 0 && cred[0] > 0 ? cred[0] : null;
                string? image = null;
                try
                {
                    // Reads only the immediate target of the link, without following further
                    // links; null when the path is not a link.
                    image = pid is { } p ? File.ResolveLinkTarget($"/proc/{p}/exe", false)?.FullName : null;
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Pipe peer image unavailable for pid {Pid}", pid);
                }

                return new PipeClientProcessEvidence(user, pid, image, null);
            }

            // A pid of 0 counts as unknown, so no SID or image is looked up.
            int? processId = GetNamedPipeClientProcessId(handle, out var clientPid) && clientPid > 0 ? clientPid : null;
            // The session is reported even when the pid is unavailable.
            int? sessionId = GetNamedPipeClientSessionId(handle, out var clientSession) ? clientSession : null;
            return processId is { } id
                ? new PipeClientProcessEvidence(TryGetProcessUserSid(id), id, TryGetProcessImagePath(id), sessionId)
                : new PipeClientProcessEvidence(null, null, null, sessionId);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Pipe client identity could not be observed");
            return new PipeClientProcessEvidence(null, null, null, null);
        }
    }

    /// <summary>
    /// After trimming, this needs "S-1-", an authority and at least one sub-authority, so
    /// "S-1-5-18" passes and "S-1-5" does not; case is ignored.
    /// </summary>
    public static bool IsSecurityIdentifierString(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && Regex.IsMatch(value.Trim(), @"^S-1-\d+(-\d+)+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Account name to SID string; always false off Windows, where no SIDs exist.</summary>
    public static bool TryResolveAccountNameToSid(string accountName, out string sid)
    {
        // Empty on every false return.
        sid = "";
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(accountName))
        {
            return false;
        }

        try
        {
            sid = new NTAccount(accountName.Trim()).Translate(typeof(SecurityIdentifier)).Value;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string? TryGetProcessUserSid(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
            return null;
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
                return null;
            try
            {
                using var identity = new WindowsIdentity(token);
                return identity.User?.Value;
            }
            finally
            {
                // Runs before the outer finally closes the process handle.
                CloseHandle(token);
            }
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>Full image path of a process, or null. Off Windows, the process's main module path.</summary>
    public static string? TryGetProcessImagePath(int processId)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                return process.MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
            return null;
        try
        {
            var buffer = new char[1024];
            var size = (uint)buffer.Length;
            // size goes in as the buffer capacity in chars and comes back as the chars written,
            // without the terminator; a path longer than 1024 chars makes the call fail and yields
            // null.
            return QueryFullProcessImageName(handle, 0, buffer, ref size) && size > 0 ? new string(buffer, 0, (int)size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
