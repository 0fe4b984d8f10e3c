namespace Guardian.Core.Models;

/// <summary>
/// Open is zero, so a default status is Open. InterventionPartial is 7, after Resolved and
/// Escalated, so numbers do not rank outcomes.
/// </summary>
public enum IncidentStatus
{
    /// <summary>Still being investigated/monitored; no final outcome yet.</summary>
    Open = 0,

    /// <summary>Every required capability succeeded.</summary>
    InterventionSucceeded = 1,

    /// <summary>An intervention was attempted and failed, with nothing succeeded.</summary>
    InterventionFailed = 2,

    /// <summary>Risk no longer active, but not yet confirmed safe.</summary>
    AwaitingRecovery = 3,

    /// <summary>A temporary release was granted for this incident.</summary>
    TemporaryReleaseGranted = 4,

    /// <summary>Closed out after completed recovery.</summary>
    Resolved = 5,

    /// <summary>Guardian could not safely control remote access.</summary>
    Escalated = 6,

    /// <summary>Some required capabilities succeeded and others failed.</summary>
    InterventionPartial = 7
}
