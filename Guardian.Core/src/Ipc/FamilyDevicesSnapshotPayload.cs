/*
 * Positional record with value equality that bundles an account's plan, device limit, license
 * phase and device list.
 */
namespace Guardian.Core.Ipc;

public sealed record FamilyDevicesSnapshotPayload(
    string AccountId,
    string PlanName,
    int DeviceLimit,
    string LicensePhase,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<FamilyDeviceIpcItem> Devices);
