/*
 * Immutable snapshot of a device's protection state, last heartbeat and optional version.
 */
namespace Guardian.Core.Models;

public sealed record DeviceStatus(
    string DeviceId,
    string DisplayName,
    ProtectionDisplayState ProtectionState,
    DateTimeOffset LastHeartbeat,
    string? LocalVersion = null);
