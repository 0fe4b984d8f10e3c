namespace Guardian.Core.Presentation;

public enum CustomerProtectionStatus
{
    /// <summary>
    /// Values are implicit, so Protected is zero and the default; inserting a member shifts every
    /// later number.
    /// </summary>
    Protected,
    AttentionNeeded,
    DangerDetected,
    GuardianProtecting,
    RemoteAccessStopped,
    RemoteAccessMayStillBeActive,
    CouldNotStopRemoteAccess,
    Starting,
    ProtectionLimited,

    /// <summary>Protection state missing, invalid, or unreadable — not implicitly protected.</summary>
    NotSure,

    /// <summary>Guardian is paused.</summary>
    ProtectionOff
}
