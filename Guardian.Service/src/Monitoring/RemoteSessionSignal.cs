namespace Guardian.Service.Monitoring;

/// <summary>
/// A normalized, evidence-backed signal used when promoting unknown remote-capable processes.
/// </summary>
public sealed record RemoteSessionSignal(
    string Kind,
    RemoteSessionSignalStrength Strength,
    string? Detail = null);
