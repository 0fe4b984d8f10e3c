using System;

namespace Guardian.Core.Models;

/// <summary>
/// A LicenseLease holds license validity, device identity, and entitlements.
/// </summary>
public sealed record LicenseLease(
    string AccountId,
    string DeviceId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset GraceExpiresAt,
    string PlanName,
    int DeviceLimit,
    string Signature,
    string? InstallId = null);
