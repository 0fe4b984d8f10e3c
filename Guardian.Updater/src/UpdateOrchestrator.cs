using Guardian.Core.Diagnostics;
using Guardian.Core.Updates;

namespace Guardian.Updater;

/// <summary>
/// Drives one update attempt through the state machine and saves the state after every transition.
/// Expected failures return the final snapshot instead of throwing. Protection processes are
/// restarted on every path that stopped them.
/// </summary>
public sealed class UpdateOrchestrator
{
    private readonly UpdateStateMachine _machine;
    private readonly IUpdateActions _actions;
    private readonly UpdateStateStore _store;
    private readonly string _installDirectory;
    private readonly string _stagingDirectory;
    private readonly string _backupDirectory;
    private readonly bool _requireAuthenticode;
    private readonly string _floorPath;
    private readonly string _completionMarkerPath;
    private readonly string _failedVersionsPath;

    public UpdateOrchestrator(
        UpdateStateMachine machine,
        IUpdateActions actions,
        UpdateStateStore store,
        string? installDirectory = null,
        string? stagingDirectory = null,
        string? backupDirectory = null,
        bool requireAuthenticode = false,
        string? floorPath = null,
        string? completionMarkerPath = null,
        string? failedVersionsPath = null)
    {
        _machine = machine;
        _actions = actions;
        _store = store;
        _installDirectory = installDirectory ?? InstallLayout.ProgramFilesRoot;
        _stagingDirectory = stagingDirectory ?? InstallLayout.UpdateStagingDirectory;
        _backupDirectory = backupDirectory ?? InstallLayout.UpdateBackupDirectory;
        _requireAuthenticode = requireAuthenticode;
        _floorPath = floorPath ?? UpdateVersionFloor.DefaultPath;
        _completionMarkerPath = completionMarkerPath ?? UpdateCompletionMarker.DefaultPath;
        // Defaults to a file next to the state store. If the store path has no directory part, the
        // updates directory is used instead.
        _failedVersionsPath = failedVersionsPath
            ?? Path.Combine(Path.GetDirectoryName(store.Path) ?? InstallLayout.UpdatesDirectory,
                "failed-versions.txt");
    }

    public UpdateStateMachine Machine => _machine;

    public async Task<UpdateState> RunAsync(
        UpdateManifest? availableManifest,
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        _machine.BeginCheck(currentVersion);
        Persist();

        // No newer package offered; treat as terminal idle at install version.
        if (availableManifest is null)
        {
            _machine.NoUpdateAvailable();
            Persist();
            return _machine.Snapshot();
        }

        // Anti-rollback: never install a package that is not strictly newer than what we run.
        if (!ProductVersionStamp.IsUpgrade(
                availableManifest.Version, currentVersion, UpdateVersionFloor.Read(_floorPath)))
        {
            _machine.NoUpdateAvailable();
            Persist();
            return _machine.Snapshot();
        }

        // Set only once the package has been applied. The outer catch then rolls back without
        // restoring files from the backup.
        bool packageApplied = false;
        bool discardBackup = false;
        bool discardStaging = false;

        try
        {
            _machine.BeginDownload(availableManifest.Version);
            Persist();

            string packagePath = await _actions
                .DownloadAsync(availableManifest, _stagingDirectory, cancellationToken)
                .ConfigureAwait(false);

            // Rejected before the file is opened or any process is stopped, so no rollback is
            // needed. The version is still recorded as failed.
            if (!UpdatePackageName.IsMsi(packagePath))
            {
                _machine.MarkFailed("package_not_msi");
                RememberFailure(availableManifest.Version);
                Persist();
                discardStaging = true;
                return _machine.Snapshot();
            }

            // Single open for the whole attempt (hash then install). Windows Installer must not re-open
            // the same file for exclusive read while the orchestrator holds another share-deny read handle.
            await using FileStream packageStream = new(
                packagePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.None);

            // Full verification, including Authenticode when required, happens before anything is
            // stopped. A bad package therefore never takes protection down.
            PackageVerifyResult fullVerification = PackageVerifier.Verify(availableManifest, packageStream, _requireAuthenticode);
            if (!fullVerification.Success)
            {
                _machine.MarkFailed(fullVerification.Error ?? "verify_failed");
                RememberFailure(availableManifest.Version);
                Persist();
                discardStaging = true;
                return _machine.Snapshot();
            }

            _machine.BeginVerify(packagePath);
            Persist();

            _machine.BeginStopProtected();
            Persist();
            // Record the touched Guardian processes BEFORE stopping them. If the updater dies while the
            // scope is down, startup recovery restores them so Guardian is never left disabled.
            UpdateStopMarker.Write(null, availableManifest.Version, availableManifest.Sha256Hex, packagePath);
            await _actions.StopProtectedProcessesAsync(cancellationToken).ConfigureAwait(false);

            // The backup is taken only after the processes are stopped.
            string backupPath = await _actions
                .CreateBackupAsync(_installDirectory, _backupDirectory, cancellationToken)
                .ConfigureAwait(false);

            _machine.BeginInstall(backupPath);
            Persist();

            // Already-open handle: hash the same bytes before msiexec (TOCTOU + no second open).
            PackageVerifyResult hashOnly = PackageVerifier.VerifyHash(availableManifest, packageStream);
            // From here on the processes are down and a backup exists, so any failure must restore
            // files and restart processes.
            if (!hashOnly.Success)
            {
                discardBackup = await RollbackAsync(
                    hashOnly.Error ?? "verify_failed_before_install",
                    restoreFiles: true,
                    cancellationToken).ConfigureAwait(false);
                discardStaging = true;
                return _machine.Snapshot();
            }

            try
            {
                await _actions.ApplyPackageAsync(packagePath, _installDirectory, cancellationToken)
                    .ConfigureAwait(false);
                packageApplied = true;
            }
            catch (Exception ex)
            {
                discardBackup = await RollbackAsync(ex.Message, restoreFiles: true, cancellationToken)
                    .ConfigureAwait(false);
                discardStaging = true;
                return _machine.Snapshot();
            }

            _machine.BeginStartProtected();
            Persist();
            try
            {
                await _actions.StartProtectedProcessesAsync(cancellationToken).ConfigureAwait(false);
                // Prove Guardian runs the VERSION just installed, not merely that a Guardian
                // process appeared. If the new version crashes at startup, the updater must roll
                // back and restart the previous version instead of recording a false success and
                // leaving the user with a permanently dead protection scope.
                await _actions.ConfirmInstalledVersionAsync(
                    availableManifest.Version, _installDirectory, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The package is already applied. This rollback marks the failure and restarts
                // processes but does not restore the backup.
                discardBackup = await RollbackAsync(ex.Message, restoreFiles: false, cancellationToken)
                    .ConfigureAwait(false);
                discardStaging = true;
                return _machine.Snapshot();
            }

            // Advance the anti-rollback floor. The next client will refuse the old download
            // even if an attacker re-serves the original low-version manifest.
            try
            {
                // A floor that cannot be raised only logs a warning. The new version is already
                // running and is not undone.
                UpdateVersionFloor.RaiseTo(availableManifest.Version, _floorPath);
            }
            catch (Exception ex)
            {
                GuardianDiag.Warning(ex,
                    $"Could not raise the anti-rollback version floor to {availableManifest.Version}");
            }
            try
            {
                UpdateCompletionMarker.WriteSucceeded(availableManifest.Version, _completionMarkerPath);
            }
            catch
            {
                // Best effort.
            }

            // Success is recorded only after the running version is confirmed. Backup and staging
            // are then both discarded.
            _machine.MarkSucceeded();
            Persist();
            discardBackup = true;
            discardStaging = true;
            return _machine.Snapshot();
        }
        catch (Exception ex)
        {
            // Roll back when processes may be down or a backup exists. Earlier errors, such as
            // download failures or cancellation, only mark the attempt failed and do not record
            // the version as failed.
            if (_machine.Phase is UpdatePhase.StoppingProtectedProcesses or UpdatePhase.Installing
                or UpdatePhase.StartingProtectedProcesses or UpdatePhase.RollingBack
                || !string.IsNullOrWhiteSpace(_machine.Snapshot().BackupPath))
            {
                discardBackup = await RollbackAsync(ex.Message, restoreFiles: !packageApplied, cancellationToken)
                    .ConfigureAwait(false);
                discardStaging = true;
            }
            else
            {
                _machine.MarkFailed(ex.Message);
                Persist();
                discardStaging = true;
            }

            return _machine.Snapshot();
        }
        finally
        {
            // A successful run handed off to Guardian. Discarding the backup is what prevents the
            // next unrelated kill from resurrecting this finished package.
            if (discardBackup)
            {
                // Stays false when restoring the backup threw, so the backup survives for later
                // recovery.
                UpdateArtifactCleanup.DeleteChildren(_backupDirectory);
            }

            if (discardStaging)
            {
                UpdateArtifactCleanup.DeleteChildren(_stagingDirectory);
            }
        }
    }

    /// <summary>
    /// Returns whether the backup may be deleted. It is false only when restoring it threw.
    /// Processes are restarted in the finally block whatever happens.
    /// </summary>
    private async Task<bool> RollbackAsync(string reason, bool restoreFiles, CancellationToken cancellationToken)
    {
        bool discardBackup = true;
        try
        {
            // Taken before BeginRollback so the target version and backup path are those of this
            // attempt.
            UpdateState snap = _machine.Snapshot();
            // A busy package lock is absorbed and retried by the service; it is not a failed release.
            bool retryLater = reason.Contains("msiexec_busy:", StringComparison.Ordinal);

            // State JSON is advisory: a transient I/O error must never abort the rollback, or the
            // service dies before it restarts Guardian processes.
            TryPersistStep(() =>
            {
                if (!retryLater)
                {
                    RememberFailure(snap.TargetVersion);
                }

                // The outer catch can arrive here while already in RollingBack, so BeginRollback
                // is not called twice.
                if (_machine.Phase != UpdatePhase.RollingBack)
                {
                    _machine.BeginRollback(reason);
                }

                Persist();
            });

            // No file restore requested: mark failed and return true, so the backup is discarded.
            if (!restoreFiles)
            {
                TryPersistStep(() =>
                {
                    _machine.MarkFailed(reason);
                    Persist();
                });
                return discardBackup;
            }

            if (!string.IsNullOrWhiteSpace(snap.BackupPath))
            {
                try
                {
                    await _actions.RestoreBackupAsync(snap.BackupPath!, _installDirectory, CancellationToken.None)
                        .ConfigureAwait(false);
                    TryPersistStep(() =>
                    {
                        _machine.CompleteRollbackRestored();
                        Persist();
                    });
                }
                catch (Exception restoreEx)
                {
                    TryPersistStep(() =>
                    {
                        _machine.MarkFailed($"rollback_failed: {restoreEx.Message} (original: {reason})");
                        Persist();
                    });
                    // Keep the backup on disk; the install directory may be half-restored.
                    discardBackup = false;
                }
            }
            else
            {
                // Nothing to restore, so only the failure is recorded.
                TryPersistStep(() =>
                {
                    _machine.MarkFailed(reason);
                    Persist();
                });
            }
        }
        finally
        {
            try
            {
                await _actions.StartProtectedProcessesAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Best effort; service supervision may still restart required processes.
            }
        }

        return discardBackup;
    }

    /// <summary>
    /// Best-effort state.json write on the rollback path. Never throws, so an Access-denied or
    /// disk-full error cannot prevent the rollback from actually restoring the old version.
    /// </summary>
    private static void TryPersistStep(Action write)
    {
        try
        {
            write();
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Update rollback state write failed; continuing so the service can restart");
        }
    }

    private void RememberFailure(string version)
    {
        // An unset target version is recorded as an empty string.
        UpdateFailedVersions.Remember(version ?? "", _failedVersionsPath);
    }

    private void Persist()
    {
        // Saves the whole snapshot each time. Outside TryPersistStep, a store exception propagates
        // to the caller's catch.
        _store.Save(_machine.Snapshot());
    }
}
