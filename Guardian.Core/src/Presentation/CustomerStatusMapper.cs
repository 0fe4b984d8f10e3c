using Guardian.Core.Ipc;
using Guardian.Core.Models;

namespace Guardian.Core.Presentation;

/// <summary>
/// Maps internal Guardian runtime state onto the customer-facing
/// protection language.
///
/// Pure mapping logic. Every method takes only Core state objects (snapshot
/// payload, plan name, organization name, remote tool name) and returns
/// customer-safe strings / statuses. No file I/O, no UI dependency,
/// no service calls.
/// </summary>
public static class CustomerStatusMapper
{
    /// <summary>
    /// These values become the Id of each capability tile, so renaming one changes the id the
    /// dashboard receives.
    /// </summary>
    public const string TileRemoteAccess = "remote-access";
    public const string TileSuspiciousPrograms = "suspicious-programs";
    public const string TileScamBrowser = "scam-browser";
    public const string TileFinancial = "financial-protection";

    /// <summary>
    /// Maps internal protection display state + current risk level to a
    /// customer-facing status.
    /// </summary>
    public static CustomerProtectionStatus FromInternal(
        ProtectionDisplayState display,
        RiskLevel risk,
        IncidentStatus? activeIncidentStatus = null,
        InterventionOutcome? lastInterventionOutcome = null)
    {
        // Checked before any incident or outcome, so a PC that still needs setup shows Starting
        // even during a failed intervention.
        if (display == ProtectionDisplayState.SetupRequired)
        {
            return CustomerProtectionStatus.Starting;
        }

        // An intervention display state counts as outcome context even when no incident status or
        // outcome was supplied.
        var hasOutcomeContext = activeIncidentStatus.HasValue
            || lastInterventionOutcome.HasValue
            || display is ProtectionDisplayState.InterventionInProgress
                or ProtectionDisplayState.InterventionFailed;

        // Runs whenever an incident, an outcome or an intervention display state exists, or risk
        // is High or above. A null result falls through to the plain display mapping below.
        if (hasOutcomeContext || risk >= RiskLevel.High)
        {
            var outcomeAware = MapOutcomeAware(display, risk, activeIncidentStatus, lastInterventionOutcome);
            if (outcomeAware is not null)
            {
                return outcomeAware.Value;
            }
        }

        // Reached with risk below High and no outcome context, or when MapOutcomeAware found no
        // match. Medium risk on an otherwise quiet display still shows AttentionNeeded.
        return display switch
        {
            ProtectionDisplayState.AttentionNeeded => CustomerProtectionStatus.AttentionNeeded,
            ProtectionDisplayState.LicenseGrace => CustomerProtectionStatus.ProtectionLimited,
            _ when risk >= RiskLevel.Medium => CustomerProtectionStatus.AttentionNeeded,
            _ => CustomerProtectionStatus.Protected,
        };
    }

    /// <summary>
    /// Maps a snapshot payload directly to a customer status. Equivalent to
    /// FromInternal() when the snapshot carries enough internal state.
    /// </summary>
    public static CustomerProtectionStatus FromSnapshot(StatusSnapshotPayload? snapshot)
    {
        // With no snapshot there is nothing to judge yet, so Starting is shown rather than
        // Protected.
        if (snapshot is null)
        {
            return CustomerProtectionStatus.Starting;
        }

        // A missing or unrecognised display value defaults to Protected and risk defaults to None,
        // so a sparse snapshot reads as healthy. Enum.TryParse also accepts numeric strings,
        // including values the enum does not define.
        var display = Enum.TryParse<ProtectionDisplayState>(snapshot.ProtectionDisplay, ignoreCase: true, out var parsedDisplay)
            ? parsedDisplay
            : ProtectionDisplayState.Protected;

        var risk = Enum.TryParse<RiskLevel>(snapshot.CurrentRisk, ignoreCase: true, out var parsedRisk)
            ? parsedRisk
            : RiskLevel.None;

        // Unparseable incident status or outcome becomes null, so it adds no outcome context in
        // FromInternal.
        var activeStatus = Enum.TryParse<IncidentStatus>(snapshot.ActiveIncidentStatus, ignoreCase: true, out var parsedStatus)
            ? (IncidentStatus?)parsedStatus
            : null;

        var lastOutcome = Enum.TryParse<InterventionOutcome>(snapshot.LastInterventionOutcome, ignoreCase: true, out var parsedOutcome)
            ? (InterventionOutcome?)parsedOutcome
            : null;

        var mapped = FromInternal(display, risk, activeStatus, lastOutcome);
        // Only an otherwise-Protected result becomes ProtectionOff, so danger or failure states
        // still win. A null ProtectionEnabled does not count as off, because `is false` matches
        // only false.
        if (snapshot.ProtectionEnabled is false && mapped == CustomerProtectionStatus.Protected)
        {
            return CustomerProtectionStatus.ProtectionOff;
        }

        return mapped;
    }

    private static CustomerProtectionStatus? MapOutcomeAware(
        ProtectionDisplayState display,
        RiskLevel risk,
        IncidentStatus? status,
        InterventionOutcome? outcome)
    {
        // High risk alone is enough to treat a fresh detection or an ongoing intervention as
        // dangerous below.
        var hasHighRisk = risk >= RiskLevel.High;

        // Order matters here. A partial result outranks a failure, and a failure outranks a
        // success. So status InterventionPartial with outcome Failed maps to
        // RemoteAccessMayStillBeActive, and status InterventionSucceeded with outcome Failed maps
        // to CouldNotStopRemoteAccess.
        if (status is IncidentStatus.InterventionPartial || outcome is InterventionOutcome.PartiallySucceeded)
        {
            return CustomerProtectionStatus.RemoteAccessMayStillBeActive;
        }

        // A failed display state alone counts as a failure, unless the last outcome says
        // Succeeded.
        if (status is IncidentStatus.InterventionFailed
            || outcome is InterventionOutcome.Failed
            || (display == ProtectionDisplayState.InterventionFailed && outcome is not InterventionOutcome.Succeeded))
        {
            return CustomerProtectionStatus.CouldNotStopRemoteAccess;
        }

        if (status is IncidentStatus.InterventionSucceeded || outcome is InterventionOutcome.Succeeded)
        {
            return CustomerProtectionStatus.RemoteAccessStopped;
        }

        // An escalated incident is shown the same way as a failed intervention.
        if (status is IncidentStatus.Escalated)
        {
            return CustomerProtectionStatus.CouldNotStopRemoteAccess;
        }

        // A granted temporary release is checked before the detection rules, so it never shows as
        // DangerDetected.
        if (status is IncidentStatus.TemporaryReleaseGranted)
        {
            return CustomerProtectionStatus.AttentionNeeded;
        }

        if (status is IncidentStatus.AwaitingRecovery)
        {
            return CustomerProtectionStatus.GuardianProtecting;
        }

        // Still in-progress or only detected (Open): an attempted intervention,
        // a fresh detection, or an in-progress intervention at high risk.
        if ((outcome is InterventionOutcome.Attempted
            || (outcome is null && status is IncidentStatus.Open))
            || (status is IncidentStatus.Open && hasHighRisk)
            || (display == ProtectionDisplayState.InterventionInProgress && hasHighRisk
                && outcome is not InterventionOutcome.Succeeded
                && status is not IncidentStatus.InterventionSucceeded and not IncidentStatus.AwaitingRecovery))
        {
            // Never claim DangerDetected unless there is an actual danger
            // signal, so a healthy PC is not shown as in danger.
            if (risk >= RiskLevel.Medium || display is ProtectionDisplayState.AttentionNeeded or ProtectionDisplayState.InterventionFailed)
            {
                return CustomerProtectionStatus.DangerDetected;
            }
        }

        // LicenseGrace is checked before the Medium-risk rule, so a Medium-risk PC on a grace
        // licence shows ProtectionLimited, not AttentionNeeded.
        if (display == ProtectionDisplayState.LicenseGrace)
        {
            return CustomerProtectionStatus.ProtectionLimited;
        }

        if (display == ProtectionDisplayState.AttentionNeeded || risk >= RiskLevel.Medium)
        {
            return CustomerProtectionStatus.AttentionNeeded;
        }

        // Resolved / quiet / clean PC = Protected. No internal state ever leaks.
        if (status is IncidentStatus.Resolved || display == ProtectionDisplayState.Protected)
        {
            return CustomerProtectionStatus.Protected;
        }

        // Null sends the caller back to the display switch. For example, InterventionInProgress at
        // Low risk with no incident or outcome ends up as Protected there.
        return null;
    }

    /// <summary>Short header title for the protection state.</summary>
    public static string Headline(CustomerProtectionStatus status) => status switch
    {
        CustomerProtectionStatus.AttentionNeeded => "Attention needed",
        CustomerProtectionStatus.DangerDetected => "Danger detected",
        CustomerProtectionStatus.GuardianProtecting => "Guardian is protecting you",
        CustomerProtectionStatus.RemoteAccessStopped => "Remote access stopped",
        CustomerProtectionStatus.RemoteAccessMayStillBeActive => "Remote access may still be active",
        CustomerProtectionStatus.CouldNotStopRemoteAccess => "Guardian could not stop remote access",
        CustomerProtectionStatus.Starting => "Guardian is starting",
        CustomerProtectionStatus.ProtectionLimited => "Protection is limited",
        CustomerProtectionStatus.NotSure => "Not sure",
        CustomerProtectionStatus.ProtectionOff => "Protection is off",
        _ => "You're protected",
    };

    /// <summary>Short pill / status chip label.</summary>
    public static string StatusPill(CustomerProtectionStatus status) => status switch
    {
        CustomerProtectionStatus.AttentionNeeded => "Attention",
        CustomerProtectionStatus.DangerDetected => "Danger",
        CustomerProtectionStatus.GuardianProtecting => "Protecting",
        CustomerProtectionStatus.RemoteAccessStopped => "Stopped threat",
        CustomerProtectionStatus.RemoteAccessMayStillBeActive => "Still active",
        CustomerProtectionStatus.CouldNotStopRemoteAccess => "Needs help",
        CustomerProtectionStatus.Starting => "Starting",
        CustomerProtectionStatus.ProtectionLimited => "Limited",
        CustomerProtectionStatus.NotSure => "Not sure",
        CustomerProtectionStatus.ProtectionOff => "Off",
        _ => "Protected",
    };

    /// <summary>
    /// Supporting text beneath the headline. When a remote tool is installed
    /// but not in session, the protected text names it; otherwise the
    /// watching supporting text is shown.
    /// </summary>
    public static string SupportingLine(
        CustomerProtectionStatus status,
        string? remoteToolDisplayName = null,
        RemoteSessionState? session = null)
    {
        // The `or` pattern groups before `&&`. The tool name appears only when the session is
        // Installed or Allowed and the name is not blank. A null session falls back to the generic
        // watching text.
        return status switch
        {
            CustomerProtectionStatus.RemoteAccessStopped
                => "Guardian stopped remote access while something risky was happening.",
            CustomerProtectionStatus.RemoteAccessMayStillBeActive
                => "Guardian tried to stop remote access, but some control may remain. Call your Trusted Guardian.",
            CustomerProtectionStatus.CouldNotStopRemoteAccess
                => "Guardian could not disconnect remote access automatically. Call your Trusted Guardian now.",
            CustomerProtectionStatus.DangerDetected
                => "Guardian detected dangerous activity but could not safely disconnect it automatically.",
            CustomerProtectionStatus.GuardianProtecting
                => "Guardian is intervening to protect this PC right now.",
            CustomerProtectionStatus.AttentionNeeded
                => "Please review what Guardian found. Your Trusted Guardian can help.",
            CustomerProtectionStatus.Starting
                => "Guardian is getting ready to protect this PC.",
            CustomerProtectionStatus.ProtectionLimited
                => "Core protection still works. Some cloud features may be unavailable.",
            CustomerProtectionStatus.NotSure
                => "Guardian on this PC could not be reached. Protection status is unknown.",
            CustomerProtectionStatus.ProtectionOff
                => "Protection on this PC is switched off.",
            _ => session is RemoteSessionState.Installed or RemoteSessionState.Allowed
                    && !string.IsNullOrWhiteSpace(remoteToolDisplayName)
                ? $"{remoteToolDisplayName} is installed, but no remote session is currently active."
                : "Guardian is quietly watching for remote-access scams and dangerous activity.",
        };
    }

    /// <summary>
    /// Label shown when the PC is protected; null for every other status.
    /// </summary>
    public static string? NoActionNeededLabel(CustomerProtectionStatus status)
        => status == CustomerProtectionStatus.Protected ? "No action needed" : null;

    /// <summary>
    /// Builds the dashboard's capability tiles (Remote Access,
    /// Suspicious Programs, Scam &amp; Browser Signals, Financial Protection)
    /// from platform reachability booleans.
    ///
    /// When serviceConnected is false, every tile shows "needs attention"
    /// so an unreachable service is never rendered as healthy. The
    /// Financial Protection tile also requires browser protection to be
    /// connected.
    /// </summary>
    public static IReadOnlyList<CustomerCapabilityTile> BuildCapabilityTiles(
        bool serviceConnected,
        bool browserProtectionConnected = true,
        bool remoteProtectionHealthy = true,
        bool processProtectionHealthy = true,
        bool financialProtectionHealthy = true)
    {
        return
        [
            Tile(TileRemoteAccess, "Remote Access", remoteProtectionHealthy,
                serviceConnected ? "Remote protection needs attention" : "Guardian service isn't connected"),
            Tile(TileSuspiciousPrograms, "Suspicious Programs", processProtectionHealthy,
                serviceConnected ? "Program protection needs attention" : "Guardian service isn't connected"),
            Tile(TileScamBrowser, "Scam & Browser Signals", browserProtectionConnected,
                serviceConnected ? "Browser protection isn't connected" : "Guardian service isn't connected"),
            Tile(TileFinancial, "Financial Protection", financialProtectionHealthy && browserProtectionConnected,
                serviceConnected
                    ? (browserProtectionConnected ? "Financial protection needs attention" : "Browser protection isn't connected")
                    : "Guardian service isn't connected"),
        ];

        // Closes over serviceConnected, so every tile's health flag is ignored while the service
        // is disconnected, and the tile shows the disconnected detail.
        CustomerCapabilityTile Tile(string id, string title, bool healthy, string brokenDetail) =>
            healthy && serviceConnected
                ? new CustomerCapabilityTile(
                    id,
                    title,
                    CapabilityHealthLabel.Watching,
                    "Watching",
                    AttentionDetail: null)
                : new CustomerCapabilityTile(
                    id,
                    title,
                    CapabilityHealthLabel.NeedsAttention,
                    "Needs attention",
                    AttentionDetail: brokenDetail);
    }

    /// <summary>
    /// Builds the status orb health checklist. Every row maps to a
    /// platform reachability boolean or a timestamp. When the service is
    /// not connected, every row shows the not-healthy branch. Pass null
    /// for lastCheckedUtc to show "unknown".
    /// </summary>
    public static IReadOnlyList<CustomerOrbHealthItem> BuildOrbHealth(
        bool serviceConnected,
        bool remoteProtectionHealthy = true,
        bool browserProtectionConnected = true,
        DateTimeOffset? lastCheckedUtc = null)
    {
        // Computed even when disconnected, but it appears only in the connected branch of the last
        // row.
        var lastCheckedLabel = FormatLastChecked(lastCheckedUtc);

        return
        [
            new CustomerOrbHealthItem("Guardian is active", serviceConnected, serviceConnected ? "Guardian is active" : "Guardian isn't connected"),
            new CustomerOrbHealthItem("Service running", serviceConnected, serviceConnected ? "Service running" : "Service not running"),
            new CustomerOrbHealthItem(
                "Remote protection",
                serviceConnected && remoteProtectionHealthy,
                serviceConnected && remoteProtectionHealthy ? "Remote protection active" : "Remote protection needs attention"),
            new CustomerOrbHealthItem(
                "Browser protection",
                serviceConnected && browserProtectionConnected,
                serviceConnected && browserProtectionConnected ? "Browser protection connected" : "Browser protection isn't connected"),
            new CustomerOrbHealthItem(
                "Protection updated",
                serviceConnected,
                serviceConnected ? $"Last checked: {lastCheckedLabel}" : "Waiting for Guardian"),
        ];
    }

    private static string FormatLastChecked(DateTimeOffset? lastCheckedUtc)
    {
        if (lastCheckedUtc is null)
        {
            return "unknown";
        }

        // A future timestamp gives a negative span and shows "just now". Exactly 60 minutes or
        // more falls through to the local date-time text.
        var span = DateTimeOffset.UtcNow - lastCheckedUtc.Value.ToUniversalTime();
        if (span < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }

        if (span < TimeSpan.FromHours(1))
        {
            // Examples: 59 min 59 s shows "59 min ago", and 1 min 30 s shows "1 min ago".
            return $"{Math.Max(1, (int)span.TotalMinutes)} min ago";
        }

        // The "g" format is the short date plus short time of the current culture, in the
        // machine's local time zone.
        return lastCheckedUtc.Value.ToLocalTime().ToString("g");
    }

    /// <summary>
    /// Plan-aware contact label and availability. Business plans show a
    /// team label with "Ready"; every other plan shows a generic
    /// "Your Trusted Guardian" label and "Available" state with no plan
    /// names and no gates.
    /// </summary>
    public static (string Name, string? Availability, bool IsTeamSizedService) ContactPresentation(string planName, string contactName, string? organizationName = null)
    {
        // The returned label depends only on the plan name.
        if (IsBusinessPlan(planName))
        {
            return ("Your Trusted Guardian team", "Ready", true);
        }

        return ("Your Trusted Guardian", "Available", false);
    }

    /// <summary>True for Business / MSP-style plans. Matches on a substring
    /// so any plan label containing "Business", "MSP", "Enterprise", or "Org"
    /// reads as a managed plan; everything else is treated as Consumer.</summary>
    public static bool IsBusinessPlan(string planName)
    {
        // A null, empty or whitespace plan name is always treated as non-business.
        if (string.IsNullOrWhiteSpace(planName))
        {
            return false;
        }

        // These are case-insensitive substring checks anywhere in the name. For example,
        // "msp-basic" and "Organization Plus" both count as business plans.
        return planName.Contains("Business", StringComparison.OrdinalIgnoreCase)
            || planName.Contains("MSP", StringComparison.OrdinalIgnoreCase)
            || planName.Contains("Enterprise", StringComparison.OrdinalIgnoreCase)
            || planName.Contains("Org", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The HUD Remote Access value card. Tool names are passed in by the
    /// caller so this remains data-driven.
    /// </summary>
    public static (string Label, string Value, string Badge) RemoteAccessCard(
        string? remoteToolDisplayName,
        RemoteSessionState? session)
    {
        // Only a null or empty name counts as no tool installed. A whitespace-only name still goes
        // through the session switch.
        if (string.IsNullOrEmpty(remoteToolDisplayName))
        {
            return ("Remote access", "No remote-support software detected", "Safe");
        }

        // Active and Stopping both show "Check", because a stopping session may still hold
        // control. A null or any other session state shows plain "detected".
        return session switch
        {
            RemoteSessionState.Active or RemoteSessionState.Stopping
                => ("Remote access", $"{remoteToolDisplayName} session may be active", "Check"),
            RemoteSessionState.Installed or RemoteSessionState.Allowed
                => ($"Remote access", $"{remoteToolDisplayName} detected · Not currently active", "Safe"),
            _ => ($"Remote access", $"{remoteToolDisplayName} detected", "Safe"),
        };
    }
}
