namespace Guardian.Service.Monitoring;

/// <summary>
/// Portable no-op WTS provider for non-Windows host deployments.
/// </summary>
public sealed class NullWtsSessionProvider : IWtsSessionProvider
{
    /// <summary>
    /// Returns an empty list, never null, so callers see no sessions.
    /// </summary>
    public IReadOnlyList<WtsSessionInfo> Capture()
    {
        return Array.Empty<WtsSessionInfo>();
    }
}
