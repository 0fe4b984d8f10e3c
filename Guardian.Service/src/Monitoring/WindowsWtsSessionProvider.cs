/*
 * Lists WTS sessions on Windows, using an injected account SID resolver or, by default, the shared
 * Windows resolver instance. On other platforms it returns an empty list.
 */
using System.Runtime.Versioning;

namespace Guardian.Service.Monitoring;

[SupportedOSPlatform("windows")]
public sealed class WindowsWtsSessionProvider : IWtsSessionProvider
{
    private readonly IAccountSidResolver _sidResolver;

    public WindowsWtsSessionProvider(IAccountSidResolver? sidResolver = null)
    {
        _sidResolver = sidResolver ?? WindowsAccountSidResolver.Instance;
    }

    public IReadOnlyList<WtsSessionInfo> Capture()
    {
        return OperatingSystem.IsWindows()
            ? WtsNative.EnumerateSessions(_sidResolver)
            : Array.Empty<WtsSessionInfo>();
    }
}
