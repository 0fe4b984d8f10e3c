namespace Guardian.Core.Models;

/// <summary>A distinct, independently-attemptable thing Guardian can do about a remote tool session.</summary>
public enum InterventionCapability
{
    /// <summary>No capability recorded.</summary>
    None = 0,

    /// <summary>Terminating the controller process.</summary>
    ProcessTerminate = 1,

    /// <summary>Dropping/disconnecting an established remote session.</summary>
    SessionDisconnect = 2,

    /// <summary>Holding network access for the session.</summary>
    NetworkHold = 3,

    /// <summary>A tool controller can end the session's processes.</summary>
    Soft = ProcessTerminate,

    /// <summary>The session itself can be cut: a WTS disconnect, or the controller's process tree.</summary>
    Hard = SessionDisconnect
}
