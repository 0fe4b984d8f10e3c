namespace Guardian.Core.Models;

/// <summary>
/// The single user-facing summary of what Guardian is protecting right now.
/// </summary>
public enum ProtectionDisplayState
{
    /// <summary>
    /// Protected is zero, so an uninitialised value reads as Protected.
    /// </summary>
    Protected = 0,
    AttentionNeeded = 1,
    InterventionInProgress = 2,
    InterventionFailed = 3,
    SetupRequired = 4,
    LicenseGrace = 5,
    FilterError = 6,
    ServiceOffline = 7,
    RuntimeError = 8,
    PipeError = 9
}
