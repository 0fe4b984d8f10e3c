namespace Guardian.Service.Monitoring;

/// <summary>Receives each reconcile cycle's observations (the service's ProtectionCoordinator).</summary>
public interface IRemoteObservationSink
{
    Task OnRemoteObservationsUpdatedAsync(IReadOnlyList<RemoteSessionObservation> observations, CancellationToken cancellationToken);

    void NoteProcessMonitorCycle();
}
