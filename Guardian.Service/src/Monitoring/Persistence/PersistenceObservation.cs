/*
 * One persistence artifact from a snapshot, with DedupKey identifying it across polls.
 */
namespace Guardian.Service.Monitoring.Persistence;

public sealed record PersistenceObservation(
    PersistenceMechanism Mechanism,
    string DedupKey,
    DateTimeOffset? OccurredAt,
    string? ExecutablePath,
    string? CommandLine,
    string? UserSid,
    int? WindowsSessionId,
    IReadOnlyDictionary<string, string>? Metadata);
