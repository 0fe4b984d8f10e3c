namespace Guardian.Core.Presentation;

/// <summary>
/// What warning/attention behavior an interruption attempt calls for. Kept separate from
/// <see cref="Guardian.Core.Models.InterventionOutcome"/> itself: "detect only" is a decision,
/// not an attempted interruption.
/// </summary>
public enum InterventionWarningMode
{
    /// <summary>An intervention was attempted and succeeded.</summary>
    Succeeded,

    /// <summary>An intervention ran but one or more targeted capabilities may still be active.</summary>
    FailedOrPartial,

    /// <summary>
    /// No intervention was (or will be) attempted.
    /// </summary>
    DetectOnly
}
