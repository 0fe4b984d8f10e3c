namespace Guardian.Service.Monitoring;

public interface ITcpEndpointProvider
{
    /// <summary>
    /// Returns the TCP endpoints seen at capture time, as a read-only list.
    /// </summary>
    IReadOnlyList<ObservedTcpEndpoint> Capture();
}
