/*
 * Immutable records carrying license status and an incident story request.
 */
using System;

namespace Guardian.Core.Ipc;

public sealed record LicenseStatusPayload(
    string Phase,
    string AccountId,
    string DeviceId,
    string PlanName,
    int DeviceLimit,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceExpiresAt,
    bool CloudFeaturesLimited);

/// <summary>
/// Both ids default to null, so either can be omitted.
/// </summary>
public sealed record IncidentStoryRequestPayload(
    Guid? IncidentId = null,
    Guid? DecisionId = null);
