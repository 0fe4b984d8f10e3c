/*
 * Contract for a store of security events and directed links between them, with events keyed by
 * Guid ids. Writes take an event or link that is already built. Reads find events by id, process
 * id, type or a since-timestamp, and find links by their from end, their to end, both ends or a
 * since-timestamp.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Events;

namespace Guardian.Core.Abstractions;

/// <summary>
/// Append-only security-event register.
/// </summary>
public interface ISecurityEventStore
{
    /// <summary>
    /// Persists an already-built event.
    /// </summary>
    Task AppendEventAsync(SecurityEvent securityEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a relationship between two events.
    /// </summary>
    Task AppendLinkAsync(EventLink link, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result type is nullable, so callers must handle an id with no stored event.
    /// </summary>
    Task<SecurityEvent?> GetEventAsync(Guid eventId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SecurityEvent>> GetEventsByProcessIdAsync(int processId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SecurityEvent>> GetEventsByTypeAsync(
        string eventType,
        int? limit = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SecurityEvent>> GetEventsSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EventLink>> GetLinksFromAsync(Guid fromEventId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EventLink>> GetLinksToAsync(Guid toEventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both ids are required and are named by direction, from first and then to.
    /// </summary>
    Task<IReadOnlyList<EventLink>> GetLinksBetweenAsync(
        Guid fromEventId,
        Guid toEventId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<EventLink>> GetLinksSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default);
}
