using System.Net;
using System.Runtime.InteropServices;

namespace Guardian.Service.Monitoring;

/// <summary>
/// UDP endpoints with their owning pid. UDP has no peer or state, so each row is scoped by its bind address.
/// </summary>
internal static class UdpNative
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    /// <summary>UDP_TABLE_OWNER_PID.</summary>
    private const int UdpTableOwnerPid = 1;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(
        nint pUdpTable,
        ref int dwOutBufLen,
        bool order,
        int ulAf,
        int tableClass,
        uint reserved);

    public static IEnumerable<ObservedTcpEndpoint> CaptureAll() =>
        CaptureFamily(AfInet).Concat(CaptureFamily(AfInet6));

    private static List<ObservedTcpEndpoint> CaptureFamily(int addressFamily)
    {
        var results = new List<ObservedTcpEndpoint>();
        var bufferSize = 0;
        // Same two-call sizing as TcpNative: 122 is ERROR_INSUFFICIENT_BUFFER.
        if (GetExtendedUdpTable(nint.Zero, ref bufferSize, true, addressFamily, UdpTableOwnerPid, 0) != 122 || bufferSize <= 0)
            return results;

        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            if (GetExtendedUdpTable(buffer, ref bufferSize, true, addressFamily, UdpTableOwnerPid, 0) != 0)
                return results;

            var entryCount = Marshal.ReadInt32(buffer);
            var rowPtr = nint.Add(buffer, 4);
            for (var i = 0; i < entryCount; i++)
            {
                IPAddress local;
                uint port;
                int pid;
                if (addressFamily == AfInet)
                {
                    var row = Marshal.PtrToStructure<MibUdpRowOwnerPid>(nint.Add(rowPtr, i * Marshal.SizeOf<MibUdpRowOwnerPid>()));
                    (local, port, pid) = (new IPAddress(row.LocalAddr), row.LocalPort, row.OwningPid);
                }
                else
                {
                    var row = Marshal.PtrToStructure<MibUdp6RowOwnerPid>(nint.Add(rowPtr, i * Marshal.SizeOf<MibUdp6RowOwnerPid>()));
                    var bytes = row.LocalAddr ?? new byte[16];
                    if (bytes.Length != 16)
                        Array.Resize(ref bytes, 16);
                    (local, port, pid) = (new IPAddress(bytes), row.LocalPort, row.OwningPid);
                }

                if (pid <= 0)
                    continue;
                results.Add(new ObservedTcpEndpoint(
                    pid,
                    local.ToString(),
                    (int)((port & 0xFF00) >> 8 | (port & 0x00FF) << 8),
                    "",
                    0,
                    TcpPeerScopeClassifier.ClassifyLocalBind(local),
                    Transport: "udp"));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return results;
    }

    /// <summary>MIB_UDPROW_OWNER_PID.</summary>
    private struct MibUdpRowOwnerPid
    {
        public uint LocalAddr;
        public uint LocalPort;
        public int OwningPid;
    }

    /// <summary>MIB_UDP6ROW_OWNER_PID.</summary>
    private struct MibUdp6RowOwnerPid
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[]? LocalAddr;
        public uint LocalScopeId;
        public uint LocalPort;
        public int OwningPid;
    }
}
