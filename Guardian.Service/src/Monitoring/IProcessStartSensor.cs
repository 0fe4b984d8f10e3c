namespace Guardian.Service.Monitoring;

/// <summary>
/// The real-time ProcessStarted sensor; the hosted-service lifetime runs it, so Start/Stop are markers.
/// </summary>
public interface IProcessStartSensor
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
