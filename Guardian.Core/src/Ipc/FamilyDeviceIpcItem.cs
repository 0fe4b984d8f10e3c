/*
 * Immutable record carrying one family device's protection state, heartbeat and version.
 */
using System;

namespace Guardian.Core.Ipc;

public sealed record FamilyDeviceIpcItem(
    string DeviceId,
    string DisplayName,
    string ProtectionState,
    DateTimeOffset LastHeartbeat,
    string LocalVersion,
    bool IsThisDevice);
