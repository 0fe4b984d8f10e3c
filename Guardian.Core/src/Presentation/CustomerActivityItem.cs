/*
 * Immutable record for one activity entry: display labels, an incident flag and an optional
 * timestamp that defaults to null.
 */
namespace Guardian.Core.Presentation;

public sealed record CustomerActivityItem(
    string WhenLabel,
    string Title,
    string Detail,
    string Outcome,
    bool IsIncident,
    DateTimeOffset? OccurredAt = null);
