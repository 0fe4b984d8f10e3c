/*
 * Queues incident alerts as JSON files in the storage root's alerts directory, one file per
 * incident id, each wrapped in an envelope holding the queue time and a fixed delivery label.
 */
using System.Text.Json;
using Guardian.Core.Abstractions;
using Guardian.Core.Models;

namespace Guardian.Cloud.Alerts;

public sealed class FileAlertClient : IAlertClient
{
    private readonly CloudStorageRoot _root;
    private readonly Func<DateTimeOffset> _utcNow;

    public FileAlertClient(CloudStorageRoot root, Func<DateTimeOffset>? utcNow = null)
    {
        _root = root;
        // An injected clock lets callers fix the queued timestamp; without one, the current UTC
        // time is used.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _root.EnsureDirectories();
    }

    public Task NotifyGuardianAsync(Incident incident, CancellationToken cancellationToken, string? alertOutcome = null)
    {
        var outboxPath = Path.Combine(_root.AlertsDirectory, $"{incident.IncidentId:N}.json");
        var envelope = new
        {
            QueuedAtUtc = _utcNow(),
            Delivery = "file-outbox",
            Incident = incident,
        };

        return CloudJson.WriteAtomicAsync(outboxPath, envelope, cancellationToken);
    }
}
