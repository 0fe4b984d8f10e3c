using Guardian.Updater;

namespace Guardian.Updater;

/// <summary>
/// Enforces the Guardian self-update lifecycle so that the updater's own
/// process-lifecycle transitions are explicit, auditable, and reversible.
///
/// <para>
/// This is a pure, side-effect-free state machine: it validates the engine's
/// requested transition against a closed matrix of legal edges and records an
/// immutable history. The transition matrix here is the authority for what
/// is legal.
/// </para>
///
/// <para><b>Legal transition matrix (complete)</b></para>
/// <list type="bullet">
///   <item>Idle → CheckingForUpdate</item>
///   <item>CheckingForUpdate → Downloading</item>
///   <item>CheckingForUpdate → Idle (no update available)</item>
///   <item>CheckingForUpdate → Failed (check failed)</item>
///   <item>Downloading → Verifying</item>
///   <item>Downloading → Failed (download or integrity failure)</item>
///   <item>Verifying → StoppingProtectedProcesses</item>
///   <item>Verifying → Failed (verification failed — nothing changed)</item>
///   <item>StoppingProtectedProcesses → Installing</item>
///   <item>StoppingProtectedProcesses → RollingBack (clean precondition failure)</item>
///   <item>StoppingProtectedProcesses → Failed (cannot recover clean state)</item>
///   <item>Installing → StartingProtectedProcesses</item>
///   <item>Installing → RollingBack (any install failure after work has begun)</item>
///   <item>StartingProtectedProcesses → Succeeded</item>
///   <item>StartingProtectedProcesses → RollingBack (start failure)</item>
///   <item>RollingBack → Failed (rollback itself failed — paths retained)</item>
///   <item>RollingBack → Idle (rollback complete, prior version restored)</item>
///   <item>Succeeded → Idle</item>
///   <item>Failed → Idle (after recovery / user acknowledged)</item>
/// </list>
///
/// <para>
/// <c>*→Failed</c>-from-anywhere is intentionally **not** allowed: every
/// failure must originate in a legal phase. From <c>Installing</c> or
/// <c>StartingProtectedProcesses</c> the only way out of failure is
/// <c>RollingBack</c>, which may then end at <c>Failed</c>.
/// </para>
/// </summary>
public sealed class UpdateStateMachine
{
    /// <summary>
    /// Any pair not listed is illegal. Adding a phase means adding its edges here, or every move
    /// into or out of it will throw.
    /// </summary>
    private static readonly HashSet<(UpdatePhase From, UpdatePhase To)> Allowed =
    [
        (UpdatePhase.Idle, UpdatePhase.CheckingForUpdate),
        (UpdatePhase.CheckingForUpdate, UpdatePhase.Downloading),
        (UpdatePhase.CheckingForUpdate, UpdatePhase.Idle),
        (UpdatePhase.CheckingForUpdate, UpdatePhase.Failed),
        (UpdatePhase.Downloading, UpdatePhase.Verifying),
        (UpdatePhase.Downloading, UpdatePhase.Failed),
        (UpdatePhase.Verifying, UpdatePhase.StoppingProtectedProcesses),
        (UpdatePhase.Verifying, UpdatePhase.Failed),
        (UpdatePhase.StoppingProtectedProcesses, UpdatePhase.Installing),
        (UpdatePhase.StoppingProtectedProcesses, UpdatePhase.RollingBack),
        (UpdatePhase.StoppingProtectedProcesses, UpdatePhase.Failed),
        (UpdatePhase.Installing, UpdatePhase.StartingProtectedProcesses),
        (UpdatePhase.Installing, UpdatePhase.RollingBack),
        (UpdatePhase.StartingProtectedProcesses, UpdatePhase.Succeeded),
        (UpdatePhase.StartingProtectedProcesses, UpdatePhase.RollingBack),
        (UpdatePhase.RollingBack, UpdatePhase.Failed),
        (UpdatePhase.RollingBack, UpdatePhase.Idle),
        (UpdatePhase.Succeeded, UpdatePhase.Idle),
        (UpdatePhase.Failed, UpdatePhase.Idle),
    ];

    private readonly List<UpdateTransition> _history;
    private readonly object _gate = new();

    public UpdateStateMachine(UpdateState? initial = null)
    {
        var s = initial ?? UpdateState.Idle();
        Phase = s.Phase;
        CurrentVersion = s.CurrentVersion;
        TargetVersion = s.TargetVersion;
        PackagePath = s.PackagePath;
        BackupPath = s.BackupPath;
        LastError = s.LastError;
        // History is copied so later transitions never change the list held by the initial state.
        _history = [.. s.History];
    }

    public UpdatePhase Phase { get; private set; }

    public string? CurrentVersion { get; private set; }

    public string? TargetVersion { get; private set; }

    public string? PackagePath { get; private set; }

    public string? BackupPath { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>
    /// This exposes the live list, not a copy; callers that read it while other threads transition
    /// should use Snapshot instead.
    /// </summary>
    public IReadOnlyList<UpdateTransition> History => _history;

    // ------------------------------------------------------------------
    // Transitions
    // ------------------------------------------------------------------

    public UpdateState Snapshot()
    {
        // The copy of history is taken under the lock so a concurrent transition cannot add an
        // entry while the list is being copied.
        lock (_gate)
        {
            return new UpdateState(
                Phase,
                CurrentVersion,
                TargetVersion,
                PackagePath,
                BackupPath,
                LastError,
                [.. _history]);
        }
    }

    /// <summary>Engine entered the check phase (service-triggered or CLI).</summary>
    public void BeginCheck(string? currentVersion = null)
    {
        lock (_gate)
        {
            // The transition runs first so that an illegal call throws before the version or error
            // is changed. A blank currentVersion keeps the version already held.
            Transition(UpdatePhase.CheckingForUpdate, "service_triggered_check");
            if (!string.IsNullOrWhiteSpace(currentVersion))
            {
                CurrentVersion = currentVersion;
            }
            LastError = null;
        }
    }

    /// <summary>The manifest reported no update strictly newer than the current version.</summary>
    public void NoUpdateAvailable()
    {
        lock (_gate)
        {
            Transition(UpdatePhase.Idle, "no_update_available");
            // PackagePath is cleared along with TargetVersion so a later cycle cannot pick up a
            // package from an earlier check.
            TargetVersion = null;
            PackagePath = null;
        }
    }

    /// <summary>An update is strictly newer and bootstrap will proceed to download.</summary>
    public void BeginDownload(string targetVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetVersion);
        lock (_gate)
        {
            Transition(UpdatePhase.Downloading, "update_available");
            TargetVersion = targetVersion;
            LastError = null;
        }
    }

    /// <summary>Package downloaded and bound to manifest; verification begins.</summary>
    public void BeginVerify(string packagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        lock (_gate)
        {
            Transition(UpdatePhase.Verifying, "download_complete");
            PackagePath = packagePath;
        }
    }

    /// <summary>Identity/manifest/integrity all pass; neutralization begins.</summary>
    public void BeginStopProtected()
    {
        lock (_gate)
        {
            Transition(UpdatePhase.StoppingProtectedProcesses, "package_verified");
        }
    }

    /// <summary>All neutralization steps succeeded; the installer may mutate files.</summary>
    public void BeginInstall(string? backupPath = null)
    {
        lock (_gate)
        {
            Transition(UpdatePhase.Installing, "protected_processes_stopped");
            if (!string.IsNullOrWhiteSpace(backupPath))
            {
                // A blank backup path clears any earlier BackupPath, which matters because
                // MarkFailed uses it to decide whether to force a rollback.
                BackupPath = backupPath;
            }
            else
            {
                BackupPath = null;
            }
        }
    }

    /// <summary>File replacement finished; protected services are being restored.</summary>
    public void BeginStartProtected()
    {
        lock (_gate)
        {
            Transition(UpdatePhase.StartingProtectedProcesses, "install_complete");
        }
    }

    /// <summary>Installed binary version confirmed and all protected services running.</summary>
    public void MarkSucceeded()
    {
        lock (_gate)
        {
            Transition(UpdatePhase.Succeeded, "protected_processes_started");
            if (!string.IsNullOrWhiteSpace(TargetVersion))
            {
                // The version only advances when a target was recorded; with no target
                // CurrentVersion stays as it was.
                CurrentVersion = TargetVersion;
            }
            LastError = null;
        }
    }

    /// <summary>
    /// Enter the documented rollback path. Legal from
    /// <c>StoppingProtectedProcesses</c> (clean up), <c>Installing</c>, and
    /// <c>StartingProtectedProcesses</c> (service won't come back up).
    /// </summary>
    public void BeginRollback(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        lock (_gate)
        {
            Transition(UpdatePhase.RollingBack, reason);
            // The rollback reason becomes LastError, so it stays visible while the machine is in
            // RollingBack and after it returns to Idle.
            LastError = reason;
        }
    }

    /// <summary>
    /// Update failed and the state is either clean (<c>CheckingForUpdate</c>,
    /// <c>Downloading</c>, <c>Verifying</c> — nothing to roll back) or a rollback
    /// has already completed/started. For phases where files may have changed,
    /// prefer passing a backup path to <see cref="BeginInstall"/> and letting the
    /// coordinator call <see cref="BeginRollback"/> first, then
    /// <c>MarkFailed</c> with the final outcome.
    /// </summary>
    public void MarkFailed(string error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(error);
        lock (_gate)
        {
            // Only move to Failed from a phase where it is either clean or we
            // have already routed through RollingBack. If Installing or
            // StartingProtectedProcesses are current and a backup exists,
            // force the documented RollingBack edge.
            if (Phase is UpdatePhase.Installing or UpdatePhase.StartingProtectedProcesses
                && !string.IsNullOrWhiteSpace(BackupPath))
            {
                Transition(UpdatePhase.RollingBack, error);
                // Failing during Installing or StartingProtectedProcesses with a backup recorded
                // routes to RollingBack, not Failed, so the caller must call MarkFailed again (or
                // CompleteRollbackRestored) to reach a terminal phase. Without a backup path this
                // branch is skipped and the Failed edge below is checked, which the matrix rejects
                // from those two phases and so throws.
                LastError = error;
                return;
            }

            // Both remaining branches do the same thing; legality of Failed from the current phase
            // is left to Transition, so Failed from Idle, Succeeded or Failed throws.
            if (Phase == UpdatePhase.RollingBack)
            {
                Transition(UpdatePhase.Failed, error);
                LastError = error;
                return;
            }

            Transition(UpdatePhase.Failed, error);
            LastError = error;
        }
    }

    /// <summary>
    /// Rollback completed: the prior version is restored and all protected
    /// services are running. Returns to <c>Idle</c> (not <c>Failed</c>)
    /// because the user's install is healthy again.
    /// </summary>
    public void CompleteRollbackRestored()
    {
        lock (_gate)
        {
            Transition(UpdatePhase.Idle, "rollback_restored_prior_version");
            // BackupPath and LastError are kept after restoring, so the rollback cause remains
            // readable from Idle.
            TargetVersion = null;
            PackagePath = null;
        }
    }

    /// <summary>User/system acknowledged a terminal outcome and wants to re-check.</summary>
    public void AcknowledgeTerminal()
    {
        lock (_gate)
        {
            // This limits acknowledgement to the two terminal phases even though the matrix also
            // allows CheckingForUpdate and RollingBack to reach Idle.
            if (Phase is not (UpdatePhase.Succeeded or UpdatePhase.Failed))
            {
                throw new InvalidOperationException($"Cannot acknowledge from {Phase}.");
            }

            Transition(UpdatePhase.Idle, "acknowledge_terminal");
        }
    }

    /// <summary>
    /// This is a point-in-time answer; another thread may change the phase before the caller acts
    /// on it, so callers must still expect the transition methods to throw.
    /// </summary>
    public bool CanTransitionTo(UpdatePhase to)
    {
        lock (_gate)
        {
            return Allowed.Contains((Phase, to));
        }
    }

    private void Transition(UpdatePhase to, string reason)
    {
        // The check runs before any field is touched, so an illegal request leaves phase, history
        // and every path unchanged; callers set their fields only after Transition returns for the
        // same reason.
        if (!Allowed.Contains((Phase, to)))
        {
            throw new InvalidOperationException(
                $"Illegal updater transition {Phase} → {to} ({reason}).");
        }

        var from = Phase;
        Phase = to;
        // History is append-only and stamped in UTC; each entry keeps the reason text passed in,
        // which for rollback and failure is the caller's error message.
        _history.Add(new UpdateTransition(from, to, reason, DateTimeOffset.UtcNow));
    }
}
