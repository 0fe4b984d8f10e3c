namespace Guardian.Core.Models;

/// <summary>Verified result of an attempt to interrupt a remote session.</summary>
public enum InterventionOutcome
{
    /// <summary>
    /// PartiallySucceeded is 3, after Failed, so numeric order does not rank success.
    /// </summary>
    NotAttempted = 0,
    Succeeded = 1,
    Failed = 2,
    PartiallySucceeded = 3,
    Attempted = 4,
    Partial = PartiallySucceeded
}
