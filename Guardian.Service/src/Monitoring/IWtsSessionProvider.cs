namespace Guardian.Service.Monitoring;

public interface IWtsSessionProvider
{
    /// <summary>
    /// Returns the WTS sessions seen at capture time; the RDP check reads their protocol and state.
    /// </summary>
    IReadOnlyList<WtsSessionInfo> Capture();
}
