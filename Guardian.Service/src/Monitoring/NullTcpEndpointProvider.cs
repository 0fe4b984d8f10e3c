namespace Guardian.Service.Monitoring;

/// <summary>
/// No-op fallback for non-Windows runs.
/// </summary>
public sealed class NullTcpEndpointProvider : ITcpEndpointProvider
{
    /// <summary>
    /// Returns an empty list, never null, so callers see no connections.
    /// </summary>
    public IReadOnlyList<ObservedTcpEndpoint> Capture()
    {
        return Array.Empty<ObservedTcpEndpoint>();
    }
}
