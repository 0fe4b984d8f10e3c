using System;
using Guardian.Core.Utils;

namespace Guardian.Core.Models;

/// <summary>
/// Snapshot of the service's current protection display state.
/// </summary>
public sealed record ProtectionState(
    ProtectionDisplayState Display,
    RiskLevel CurrentRisk,
    DateTimeOffset UpdatedAt,
    Guid? ActiveIncidentId = null,
    string? StatusMessage = null);
