/*
 * Immutable records carrying a device's registration request, the registration outcome, and
 * periodic heartbeat status; they hold data only and compare by value.
 */
namespace Guardian.Core.Models;

/// <summary>
/// MachineFingerprint defaults to null, so callers may omit it.
/// </summary>
public sealed record DeviceRegistrationRequest(
    string DeviceId,
    string DisplayName,
    string AccountId,
    string LocalVersion,
    string MachineFingerprint = null);

public sealed record DeviceRegistrationResult(
    string DeviceId,
    string AccountId,
    DateTimeOffset RegisteredAt,
    bool Created);

/// <summary>
/// StatusMessage is optional and defaults to null.
/// </summary>
public sealed record DeviceHeartbeatRequest(
    string DeviceId,
    ProtectionDisplayState ProtectionState,
    string LocalVersion,
    DateTimeOffset SentAt,
    string StatusMessage = null);
