/*
 * Immutable record of one update attempt's phase, versions, package and backup paths, last error
 * and transition history.
 */
namespace Guardian.Updater;

public sealed record UpdateState(
    UpdatePhase Phase,
    string? CurrentVersion,
    string? TargetVersion,
    string? PackagePath,
    string? BackupPath,
    string? LastError,
    IReadOnlyList<UpdateTransition> History)
{
    /// <summary>
    /// Starting state: Idle phase with the optional current version, all other fields null and an
    /// empty history.
    /// </summary>
    public static UpdateState Idle(string? currentVersion = null)
        => new(
            UpdatePhase.Idle,
            currentVersion,
            null,
            null,
            null,
            null,
            Array.Empty<UpdateTransition>());
}
