/*
 * Immutable record of one incident's recovery unlock request: its mode, request and availability
 * times, a status string and an optional grant time.
 */
namespace Guardian.Service.Data;

public sealed record RecoveryUnlockState(
    Guid IncidentId,
    string Mode,
    DateTimeOffset RequestedAt,
    DateTimeOffset AvailableAt,
    string Status,
    DateTimeOffset? GrantedAt = null)
{
    public const string StatusPending = "pending";
    public const string StatusGranted = "granted";
    public const string StatusRejected = "rejected";
}
