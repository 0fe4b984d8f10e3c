/*
 * Returns TCP endpoints followed by UDP endpoints in one list, or an empty list when not running
 * on Windows.
 */
using System.Runtime.Versioning;

namespace Guardian.Service.Monitoring;

[SupportedOSPlatform("windows")]
public sealed class WindowsTcpEndpointProvider : ITcpEndpointProvider
{
    public IReadOnlyList<ObservedTcpEndpoint> Capture()
    {
        return OperatingSystem.IsWindows()
            ? TcpNative.CaptureAll().Concat(UdpNative.CaptureAll()).ToList()
            : Array.Empty<ObservedTcpEndpoint>();
    }
}
