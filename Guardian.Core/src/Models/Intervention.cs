using System;
using Guardian.Core.Utils;

namespace Guardian.Core.Models;

/// <summary>
/// An intervention attempt on an Incident, with its outcome.
/// </summary>
public sealed record Intervention(
    Guid InterventionId,
    Guid IncidentId,
    DateTimeOffset AttemptedAt,
    string ToolId,
    InterventionOutcome Outcome,
    string? Detail = null);
