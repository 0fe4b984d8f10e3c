/*
 * Reads the Windows TCP connection tables for IPv4 and IPv6 through GetExtendedTcpTable, including
 * the owning PID of each row. Each family takes two native calls: one with no buffer to learn the
 * size, then one that fills an unmanaged buffer, which is walked row by row and freed in finally.
 * CaptureAll turns rows into ObservedTcpEndpoint values with host-order ports, a state label and a
 * scope from TcpPeerScopeClassifier, IPv4 rows first. CountPulse walks the same rows only to count
 * listening and established ones. Both paths skip rows whose PID is 0 or below.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Guardian.Service.Monitoring;

internal static class TcpNative
{
    /// <summary>
    /// These select which family's table the native call returns; TcpTableOwnerPidAll asks for rows
    /// with owning PIDs in every state.
    /// </summary>
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;

    /// <summary>
    /// Native row state codes; MapState labels these two and everything else becomes "Other".
    /// </summary>
    private const int MibTcpStateListen = 2;
    private const int MibTcpStateEstab = 5;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable,
        ref int dwOutBufLen,
        bool order,
        int ulAf,
        int tableClass,
        uint reserved);

    /// <summary>
    /// A family whose read fails adds nothing instead of throwing, so the list may hold only one
    /// family or be empty.
    /// </summary>
    public static IReadOnlyList<ObservedTcpEndpoint> CaptureAll()
    {
        var list = new List<ObservedTcpEndpoint>();
        list.AddRange(CaptureFamily(AfInet));
        list.AddRange(CaptureFamily(AfInet6));
        return list;
    }

    /// <summary>Listener/established counts for host detection. No per-endpoint allocations — UDM pulse path.</summary>
    public static (int Listening, int Established) CountPulse()
    {
        // Same native reads as CaptureAll, but rows are only tallied, so no endpoint objects or
        // strings are built.
        var listening = 0;
        var established = 0;
        CountFamily(AfInet, ref listening, ref established);
        CountFamily(AfInet6, ref listening, ref established);
        return (listening, established);
    }

    private static void CountFamily(int addressFamily, ref int listening, ref int established)
    {
        var bufferSize = 0;
        // The first call passes no buffer, only to learn the needed size in bufferSize.
        var result = GetExtendedTcpTable(nint.Zero, ref bufferSize, true, addressFamily, TcpTableOwnerPidAll, 0);
        // The sizing call is expected to return 122 with a positive size; any other result leaves
        // the counters unchanged.
        if (result != 122 || bufferSize <= 0)
            return;

        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Any nonzero result, for example when the table grew between the two calls, ends this
            // family with nothing counted.
            result = GetExtendedTcpTable(buffer, ref bufferSize, true, addressFamily, TcpTableOwnerPidAll, 0);
            if (result != 0)
                return;

            // Layout: a 4-byte entry count followed by fixed-size rows; the stride comes from the
            // managed struct, 24 bytes for IPv4 (six 4-byte fields).
            var entryCount = Marshal.ReadInt32(buffer);
            var rowPtr = nint.Add(buffer, 4);

            if (addressFamily == AfInet)
            {
                var rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
                for (var i = 0; i < entryCount; i++)
                {
                    var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(nint.Add(rowPtr, i * rowSize));
                    // Rows with PID 0 or below are skipped, the same rows MapIpv4 and MapIpv6
                    // drop.
                    if (row.OwningPid <= 0)
                        continue;
                    if (row.State == MibTcpStateListen)
                        listening++;
                    else if (row.State == MibTcpStateEstab)
                        established++;
                }
            }
            else
            {
                // IPv6 rows are 56 bytes: two 16-byte addresses plus six 4-byte fields.
                var rowSize = Marshal.SizeOf<MibTcp6RowOwnerPid>();
                for (var i = 0; i < entryCount; i++)
                {
                    var row = Marshal.PtrToStructure<MibTcp6RowOwnerPid>(nint.Add(rowPtr, i * rowSize));
                    if (row.OwningPid <= 0)
                        continue;
                    if (row.State == MibTcpStateListen)
                        listening++;
                    else if (row.State == MibTcpStateEstab)
                        established++;
                }
            }
        }
        finally
        {
            // Freed in finally so early returns and marshalling exceptions do not leak the
            // unmanaged buffer.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static IReadOnlyList<ObservedTcpEndpoint> CaptureFamily(int addressFamily)
    {
        var results = new List<ObservedTcpEndpoint>();
        var bufferSize = 0;
        var result = GetExtendedTcpTable(nint.Zero, ref bufferSize, true, addressFamily, TcpTableOwnerPidAll, 0);
        if (result != 122 || bufferSize <= 0)
            return results;

        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // As in CountFamily, any failure of the fill call returns whatever was collected,
            // which is nothing yet.
            result = GetExtendedTcpTable(buffer, ref bufferSize, true, addressFamily, TcpTableOwnerPidAll, 0);
            if (result != 0)
                return results;

            var entryCount = Marshal.ReadInt32(buffer);
            var rowPtr = nint.Add(buffer, 4);

            if (addressFamily == AfInet)
            {
                var rowSize = Marshal.SizeOf<MibTcpRowOwnerPid>();
                for (var i = 0; i < entryCount; i++)
                {
                    var row = Marshal.PtrToStructure<MibTcpRowOwnerPid>(nint.Add(rowPtr, i * rowSize));
                    // Rows that MapIpv4 rejects come back as null and are left out.
                    var mapped = MapIpv4(row);
                    if (mapped is not null)
                        results.Add(mapped);
                }
            }
            else
            {
                var rowSize = Marshal.SizeOf<MibTcp6RowOwnerPid>();
                for (var i = 0; i < entryCount; i++)
                {
                    var row = Marshal.PtrToStructure<MibTcp6RowOwnerPid>(nint.Add(rowPtr, i * rowSize));
                    var mapped = MapIpv6(row);
                    if (mapped is not null)
                        results.Add(mapped);
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return results;
    }

    private static ObservedTcpEndpoint? MapIpv4(MibTcpRowOwnerPid row)
    {
        if (row.OwningPid <= 0)
            return null;

        // The IPv4 address is held as a uint in the table's byte order and passed straight to
        // IPAddress.
        var localAddress = new IPAddress(row.LocalAddr);
        var remoteAddress = new IPAddress(row.RemoteAddr);
        var localPort = NetworkToHostPort(row.LocalPort);
        var remotePort = NetworkToHostPort(row.RemotePort);
        var isListener = row.State == MibTcpStateListen;
        var state = MapState(row.State);
        // Listeners have no real remote side, so they are scoped by their local bind address;
        // other rows by the remote address.
        var scope = isListener
            ? TcpPeerScopeClassifier.ClassifyLocalBind(localAddress)
            : TcpPeerScopeClassifier.ClassifyPeer(remoteAddress);

        return new ObservedTcpEndpoint(
            row.OwningPid,
            localAddress.ToString(),
            localPort,
            remoteAddress.ToString(),
            remotePort,
            scope,
            state,
            isListener,
            "tcp");
    }

    private static ObservedTcpEndpoint? MapIpv6(MibTcp6RowOwnerPid row)
    {
        if (row.OwningPid <= 0)
            return null;

        // Null arrays become 16 zero bytes and other lengths are padded or cut to 16, because
        // IPAddress(byte[]) reads 4 bytes as IPv4 and rejects other lengths.
        var localBytes = row.LocalAddr ?? new byte[16];
        var remoteBytes = row.RemoteAddr ?? new byte[16];
        if (localBytes.Length != 16)
            Array.Resize(ref localBytes, 16);
        if (remoteBytes.Length != 16)
            Array.Resize(ref remoteBytes, 16);

        var localAddress = new IPAddress(localBytes);
        var remoteAddress = new IPAddress(remoteBytes);
        var localPort = NetworkToHostPort(row.LocalPort);
        var remotePort = NetworkToHostPort(row.RemotePort);
        var isListener = row.State == MibTcpStateListen;
        var state = MapState(row.State);
        var scope = isListener
            ? TcpPeerScopeClassifier.ClassifyLocalBind(localAddress)
            : TcpPeerScopeClassifier.ClassifyPeer(remoteAddress);

        return new ObservedTcpEndpoint(
            row.OwningPid,
            FormatIp(localAddress),
            localPort,
            FormatIp(remoteAddress),
            remotePort,
            scope,
            state,
            isListener,
            "tcp");
    }

    private static string FormatIp(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.ToString();
        return address.ToString();
    }

    /// <summary>
    /// Ports sit in network byte order in the low 16 bits; swapping the two bytes gives the host
    /// value, e.g. 0x5000: (0x5000 &amp; 0xFF00) &gt;&gt; 8 = 0x50, the low byte is 0, result 80.
    /// </summary>
    private static int NetworkToHostPort(uint networkPort) =>
        (int)((networkPort & 0xFF00) >> 8 | (networkPort & 0x00FF) << 8);

    private static string MapState(int state) => state switch
    {
        MibTcpStateListen => "Listen",
        MibTcpStateEstab => "Established",
        _ => "Other"
    };

    /// <summary>
    /// Field order and 4-byte sizes mirror the native row; PtrToStructure reads fields in sequence,
    /// so reordering them misreads every row.
    /// </summary>
    private struct MibTcpRowOwnerPid
    {
        public int State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public int OwningPid;
    }

    /// <summary>
    /// Same rule; the ByValArray attributes make each address marshal as 16 inline bytes.
    /// </summary>
    private struct MibTcp6RowOwnerPid
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[]? LocalAddr;
        public uint LocalScopeId;
        public uint LocalPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[]? RemoteAddr;
        public uint RemoteScopeId;
        public uint RemotePort;
        public int State;
        public int OwningPid;
    }
}
