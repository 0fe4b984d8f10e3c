namespace Guardian.Core.Presentation;

/// <summary>Distinguishes "loaded and empty" from "could not load right now".</summary>
public enum ProtectionHistoryAvailability
{
    /// <summary>
    /// Unknown is the default and covers a state not yet determined either way.
    /// </summary>
    Unknown,
    Available,
    Unavailable
}
