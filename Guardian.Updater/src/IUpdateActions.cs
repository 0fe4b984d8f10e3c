using Guardian.Core.Updates;

namespace Guardian.Updater;

/// <summary>The side effects of an update; UpdateOrchestrator decides when each one runs.</summary>
public interface IUpdateActions
{
    /// <summary>Downloads the package into stagingDirectory and returns its path.</summary>
    Task<string> DownloadAsync(UpdateManifest manifest, string stagingDirectory, CancellationToken cancellationToken);

    Task StopProtectedProcessesAsync(CancellationToken cancellationToken);

    /// <summary>Copies the install folder under backupDirectory and returns the copy's path.</summary>
    Task<string> CreateBackupAsync(string installDirectory, string backupDirectory, CancellationToken cancellationToken);

    Task ApplyPackageAsync(string packagePath, string installDirectory, CancellationToken cancellationToken);

    Task StartProtectedProcessesAsync(CancellationToken cancellationToken);

    /// <summary>Throws unless the installed Guardian is the given version.</summary>
    Task ConfirmInstalledVersionAsync(string version, string installDirectory, CancellationToken cancellationToken);

    Task RestoreBackupAsync(string backupPath, string installDirectory, CancellationToken cancellationToken);
}
