namespace Guardian.Updater;

/// <summary>Phases of one update attempt; the legal moves are listed in UpdateStateMachine.</summary>
public enum UpdatePhase
{
    Idle,
    CheckingForUpdate,
    Downloading,
    Verifying,
    StoppingProtectedProcesses,
    Installing,
    StartingProtectedProcesses,
    RollingBack,
    Succeeded,
    Failed,
}
