namespace Guardian.Service.Monitoring.Persistence;

public interface IPersistenceSnapshotProvider
{
    /// <summary>
    /// Each call returns a fresh list of the persistence entries present at that moment.
    /// </summary>
    IReadOnlyList<PersistenceObservation> Capture();
}
