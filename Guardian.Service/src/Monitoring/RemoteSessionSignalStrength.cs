namespace Guardian.Service.Monitoring;

/// <summary>
/// ShouldPromote tests each value by equality, so the numeric order of these values is not relied
/// on there.
/// </summary>
public enum RemoteSessionSignalStrength
{
    Weak,
    Medium,
    Strong
}
