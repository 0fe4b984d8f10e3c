/*
 * Calls the Windows Terminal Services API to list local sessions, describe each one and disconnect
 * a session. EnumerateSessions reads one native session array. For each session it queries user,
 * domain, protocol and IPv4 client address and resolves a SID through an injectable resolver. It
 * frees each native buffer it receives. EnrichUserSids fills missing SIDs on an existing list.
 * Resolver failures are swallowed, so an affected session keeps a null SID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Guardian.Service.Monitoring;

internal static class WtsNative
{
    private const int WTS_CURRENT_SERVER_HANDLE = 0;
    private const int WTSClientProtocolType = 16;
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;
    private const int WTSClientAddress = 14;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        IntPtr hServer,
        int reserved,
        int version,
        out IntPtr ppSessionInfo,
        out int pCount);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer,
        int sessionId,
        int wtsInfoClass,
        out IntPtr ppBuffer,
        out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public static IReadOnlyList<WtsSessionInfo> EnumerateSessions(IAccountSidResolver? sidResolver = null)
    {
        var list = new List<WtsSessionInfo>();
        // A failed call, a null buffer or a zero count all give an empty list instead of an
        // exception.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count) || buffer == IntPtr.Zero || count == 0)
            return list;

        var resolver = sidResolver ?? WindowsAccountSidResolver.Instance;
        try
        {
            // Entries are read by stepping through native memory by the marshalled size of
            // WTS_SESSION_INFO, so that struct's layout must match the native record.
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var current = Marshal.PtrToStructure<WTS_SESSION_INFO>(IntPtr.Add(buffer, i * size));
                // A protocol type that cannot be read is recorded as 0.
                var protocolType = QueryInt(current.SessionId, WTSClientProtocolType) ?? 0;
                var userName = QueryString(current.SessionId, WTSUserName);
                var domain = QueryString(current.SessionId, WTSDomainName);
                var clientAddress = QueryClientAddress(current.SessionId);
                var userSid = TryResolveUserSid(resolver, domain, userName);
                list.Add(new WtsSessionInfo(
                    current.SessionId,
                    userName,
                    domain,
                    MapState(current.State),
                    protocolType,
                    clientAddress,
                    userSid));
            }
        }
        finally
        {
            // The array is freed even if reading an entry throws partway through.
            WTSFreeMemory(buffer);
        }

        return list;
    }

    internal static IReadOnlyList<WtsSessionInfo> EnrichUserSids(
        IReadOnlyList<WtsSessionInfo> sessions,
        IAccountSidResolver sidResolver)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(sidResolver);
        // An empty input is returned as the same instance, not as a copy.
        if (sessions.Count == 0)
            return sessions;

        var list = new List<WtsSessionInfo>(sessions.Count);
        foreach (var session in sessions)
        {
            // Sessions that already carry a SID are kept as they are, and the resolver is not
            // called for them.
            if (!string.IsNullOrWhiteSpace(session.UserSid))
            {
                list.Add(session);
                continue;
            }

            var sid = TryResolveUserSid(sidResolver, session.DomainName, session.UserName);
            // The with expression makes a new record, so the caller's list and records stay
            // unchanged.
            list.Add(sid is null ? session : session with { UserSid = sid });
        }

        return list;
    }

    private static string? TryResolveUserSid(IAccountSidResolver resolver, string? domainName, string? userName)
    {
        try
        {
            return resolver.TryResolve(domainName, userName);
        }
        catch
        {
            // Any resolver exception becomes null, so one unresolvable account never stops
            // enumeration or enrichment.
            return null;
        }
    }

    /// <summary>
    /// Values 0 through 9 map in order onto WtsConnectState, and any other value is reported as
    /// Down.
    /// </summary>
    private static WtsConnectState MapState(int state) => state switch
    {
        0 => WtsConnectState.Active,
        1 => WtsConnectState.Connected,
        2 => WtsConnectState.ConnectQuery,
        3 => WtsConnectState.Shadow,
        4 => WtsConnectState.Disconnected,
        5 => WtsConnectState.Idle,
        6 => WtsConnectState.Listen,
        7 => WtsConnectState.Reset,
        8 => WtsConnectState.Down,
        9 => WtsConnectState.Init,
        _ => WtsConnectState.Down
    };

    private static int? QueryInt(int sessionId, int infoClass)
    {
        // Fewer than two returned bytes counts as no value. Otherwise the first two bytes are read
        // as a 16-bit integer, and the buffer is freed afterwards.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out var bytes) ||
            buffer == IntPtr.Zero || bytes < 2)
            return null;

        try
        {
            return Marshal.ReadInt16(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? QueryString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _) || buffer == IntPtr.Zero)
            return null;

        try
        {
            var value = Marshal.PtrToStringUni(buffer);
            // Empty or whitespace-only text becomes null, so callers see a single form of "no
            // value".
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static string? QueryClientAddress(int sessionId)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSClientAddress, out var buffer, out var bytes) ||
            buffer == IntPtr.Zero || bytes < 6)
            return null;

        try
        {
            // Only address family 2, the IPv4 family, is decoded: the bytes at offsets 6 to 9
            // become a dotted string such as 10.0.0.5. Any other family returns null after the
            // buffer is freed.
            var family = Marshal.ReadInt16(buffer);
            if (family == 2)
            {
                var addr = Marshal.ReadByte(buffer, 6);
                var addr1 = Marshal.ReadByte(buffer, 7);
                var addr2 = Marshal.ReadByte(buffer, 8);
                var addr3 = Marshal.ReadByte(buffer, 9);
                return $"{addr}.{addr1}.{addr2}.{addr3}";
            }
        }
        finally
        {
            WTSFreeMemory(buffer);
        }

        return null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr PWinStationName;
        public int State;
    }

    /// <summary>
    /// When set, this hook replaces the native call and runs before the platform and session ID
    /// checks.
    /// </summary>
    internal static Func<int, bool>? DisconnectForTest { get; set; }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

    public static bool TryDisconnectSession(int sessionId)
    {
        if (DisconnectForTest is not null)
            return DisconnectForTest(sessionId);

        // On non-Windows platforms, and for session IDs of zero or below, the method returns false
        // without calling native code.
        if (!OperatingSystem.IsWindows() || sessionId <= 0)
            return false;

        try
        {
            // Passing false returns without waiting for the disconnect to finish, and a call that
            // throws is reported as false.
            return WTSDisconnectSession(IntPtr.Zero, sessionId, false);
        }
        catch
        {
            return false;
        }
    }
}
