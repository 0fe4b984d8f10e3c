using Guardian.Core.Updates;

namespace Guardian.Service.Updates;

/// <summary>
/// Starts the updater for one verified offer (Guardian.Updater --version --url --sha256 --size --current).
/// True when the updater was started.
/// </summary>
public interface IUpdateTrigger
{
    Task<bool> TriggerAsync(UpdateManifest manifest, string currentVersion, CancellationToken cancellationToken);
}
