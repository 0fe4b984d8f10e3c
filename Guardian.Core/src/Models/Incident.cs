using System;
using System.Collections.Generic;
using Guardian.Core.Utils;

namespace Guardian.Core.Models;

/// <summary>
/// One risk period from detection to close.
/// </summary>
public sealed record Incident(
    Guid IncidentId,
    DateTimeOffset CreatedAt,
    RiskLevel RiskLevel,
    IncidentStatus Status,
    string ReasonCode,
    string HumanSummary,
    string RemoteToolId,
    RemoteSessionState? SessionState,
    BrowserCategory? BrowserCategory,
    bool TrustedHelperConfirmed,
    InterventionOutcome LastInterventionOutcome,
    IReadOnlyList<Guid>? InterventionIds = null);
