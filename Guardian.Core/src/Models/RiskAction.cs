namespace Guardian.Core.Models
{
    /// <summary>What Guardian should do about an incident, given its current assessed risk and remaining capability.</summary>
    public enum RiskAction
    {
        /// <summary>Nothing needed right now.</summary>
        None = 0,

        /// <summary>First-time interruption of an active remote session.</summary>
        InterruptRemoteAccess = 1,

        /// <summary>Show the full-screen emergency warning.</summary>
        ShowEmergencyWarning = 2,

        /// <summary>Log the incident; no intervention (yet).</summary>
        RecordIncident = 3,

        /// <summary>Only do this if a Guardian identity is already linked — never prompt to create one.</summary>
        AlertGuardianIfAvailable = 4,

        /// <summary>A previous intervention was partial — retry it.</summary>
        RetryInterrupt = 5,

        /// <summary>Escalate instead of looping indefinitely.</summary>
        EscalateInterventionFailure = 6
    }
}
