namespace Guardian.Core.Models;

// A snapshot of the devices the parent has added to the account, with the
// account it belongs to and the time it was last updated.
public sealed record FamilyRosterDocument(
    string AccountId,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<DeviceStatus> Devices);
