/*
 * Keeps security events and event links in two concurrent queues, so tests can record what
 * emitters append and read it back through the store interface. Each query filters a snapshot of a
 * queue in append order and returns it as an already completed task. Cancellation tokens are
 * accepted but never consulted.
 */
using System.Collections.Concurrent;
using Guardian.Core.Abstractions;
using Guardian.Core.Events;

namespace Guardian.Tests.Service;

/// <summary>In-memory event register standing in for the service's SqliteStore.</summary>
internal sealed class InMemorySecurityEventStore : ISecurityEventStore
{
    /// <summary>
    /// Queue order is append order, so Events and every lookup return items in the order they were
    /// appended.
    /// </summary>
    private readonly ConcurrentQueue<SecurityEvent> _events = new();
    private readonly ConcurrentQueue<EventLink> _links = new();

    /// <summary>
    /// Each read copies the queue into a new list, so a test holds a fixed snapshot even if appends
    /// continue afterwards.
    /// </summary>
    public IReadOnlyList<SecurityEvent> Events => _events.ToList();
    public IReadOnlyList<EventLink> Links => _links.ToList();

    public Task AppendEventAsync(SecurityEvent securityEvent, CancellationToken cancellationToken = default)
    {
        _events.Enqueue(securityEvent);
        return Task.CompletedTask;
    }

    public Task AppendLinkAsync(EventLink link, CancellationToken cancellationToken = default)
    {
        _links.Enqueue(link);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first event with that id, or null when none matches; if an id was appended
    /// twice, the earlier event wins.
    /// </summary>
    public Task<SecurityEvent?> GetEventAsync(Guid eventId, CancellationToken cancellationToken = default) =>
        Task.FromResult(_events.FirstOrDefault(e => e.EventId == eventId));

    public Task<IReadOnlyList<SecurityEvent>> GetEventsByProcessIdAsync(int processId, CancellationToken cancellationToken = default) =>
        Select(e => e.ProcessId == processId);

    /// <summary>
    /// A null limit becomes int.MaxValue, which takes every match; a limit of 2 with five matching
    /// events yields the first two appended.
    /// </summary>
    public Task<IReadOnlyList<SecurityEvent>> GetEventsByTypeAsync(string eventType, int? limit = null, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SecurityEvent>>(_events.Where(e => e.EventType == eventType).Take(limit ?? int.MaxValue).ToList());

    public Task<IReadOnlyList<SecurityEvent>> GetEventsSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default) =>
        Select(e => e.OccurredAt >= since);

    public Task<IReadOnlyList<EventLink>> GetLinksFromAsync(Guid fromEventId, CancellationToken cancellationToken = default) =>
        SelectLinks(l => l.FromEventId == fromEventId);

    public Task<IReadOnlyList<EventLink>> GetLinksToAsync(Guid toEventId, CancellationToken cancellationToken = default) =>
        SelectLinks(l => l.ToEventId == toEventId);

    public Task<IReadOnlyList<EventLink>> GetLinksBetweenAsync(Guid fromEventId, Guid toEventId, CancellationToken cancellationToken = default) =>
        SelectLinks(l => l.FromEventId == fromEventId && l.ToEventId == toEventId);

    public Task<IReadOnlyList<EventLink>> GetLinksSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default) =>
        SelectLinks(l => l.CreatedAt >= since);

    /// <summary>
    /// Shared by the event queries; the predicate runs over the live queue and the matches are
    /// copied into a new list.
    /// </summary>
    private Task<IReadOnlyList<SecurityEvent>> Select(Func<SecurityEvent, bool> predicate) =>
        Task.FromResult<IReadOnlyList<SecurityEvent>>(_events.Where(predicate).ToList());

    private Task<IReadOnlyList<EventLink>> SelectLinks(Func<EventLink, bool> predicate) =>
        Task.FromResult<IReadOnlyList<EventLink>>(_links.Where(predicate).ToList());
}
