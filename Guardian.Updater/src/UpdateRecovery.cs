using Guardian.Core.Diagnostics;

namespace Guardian.Updater;

/// <summary>
/// Startup recovery: brings the saved state back to Idle so a new check can begin. A run that died
/// while protection was down is rolled back (backup restored, processes restarted); a terminal
/// Succeeded/Failed is acknowledged.
/// </summary>
public static class UpdateRecovery
{
    public static async Task<UpdateStateMachine> RecoverAsync(
        UpdateStateStore store, IUpdateActions actions, string installDirectory, CancellationToken cancellationToken = default)
    {
        var machine = new UpdateStateMachine(store.Load());
        if (machine.Phase is UpdatePhase.CheckingForUpdate or UpdatePhase.Downloading or UpdatePhase.Verifying)
        {
            machine.MarkFailed("interrupted");
        }
        else if (machine.Phase is UpdatePhase.StoppingProtectedProcesses or UpdatePhase.Installing
                 or UpdatePhase.StartingProtectedProcesses)
        {
            machine.BeginRollback("interrupted");
        }

        if (machine.Phase == UpdatePhase.RollingBack)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(machine.BackupPath))
                {
                    await actions.RestoreBackupAsync(machine.BackupPath, installDirectory, cancellationToken).ConfigureAwait(false);
                }

                machine.CompleteRollbackRestored();
            }
            catch (Exception ex)
            {
                machine.MarkFailed("rollback_failed: " + ex.Message);
            }

            try
            {
                await actions.StartProtectedProcessesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                GuardianDiag.Warning(ex, "Protected processes did not start during update recovery");
            }
        }

        if (machine.Phase is UpdatePhase.Succeeded or UpdatePhase.Failed)
        {
            machine.AcknowledgeTerminal();
        }

        // The finished attempt's paths are dropped so the next run cannot take them for its own.
        var recovered = machine.Snapshot() with { PackagePath = null, BackupPath = null };
        store.Save(recovered);
        return new UpdateStateMachine(recovered);
    }
}
