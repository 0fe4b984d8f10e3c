using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

/// <summary>Keeps the current evidence row per observation key (the service's SqliteStore).</summary>
public interface IRemoteSessionSnapshotStore
{
    Task SaveRemoteSessionSnapshotAsync(RemoteSessionEvidence evidence, CancellationToken cancellationToken);
}
