/*
 * Keeps pending telemetry events in an in-memory list, oldest first, and rewrites a JSON file in
 * the state directory after every change. Enqueue appends an item with a fresh Guid, trims the
 * list to the newest 500 and saves. A sender takes up to 50 of the oldest items with PeekBatch,
 * holds the flush semaphore between EnterFlushAsync and ExitFlush, and then calls Acknowledge so
 * that only those ids are removed. The lock guards the list and each file write, and the semaphore
 * separately lets only one flush run at a time. On construction the file is read back in either
 * the id/event wrapper form or as bare event objects, and an unparseable file is renamed aside so
 * the outbox starts empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Local disk outbox for Quasarex telemetry. Events are enqueued while offline and
/// removed once they are acknowledged. Bounded to the most recent
/// <see cref="MaxQueuedEvents"/> items so a long outage cannot grow without limit.
/// </summary>
public sealed class QuasarexEventOutbox : IDisposable
{
    /// <summary>
    /// TrimUnlocked keeps only the newest MaxQueuedEvents items, and PeekBatchUnlocked clamps every
    /// batch to at most MaxFlushBatch.
    /// </summary>
    public const int MaxQueuedEvents = 500;
    public const int MaxFlushBatch = 50;

    /// <summary>
    /// The same options are used for saving and loading: names are written in camelCase, nulls are
    /// omitted, and reads also accept other casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// This list is replaced rather than edited in place by trim, remove and clear, and it is read
    /// or written only under _gate once construction is done.
    /// </summary>
    private List<QuasarexOutboxItem> _pending = new();

    public QuasarexEventOutbox(string? directory = null, ILogger? logger = null)
    {
        var dir = directory ?? GuardianPaths.StateDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "quasarex-events-outbox.json");
        _logger = logger ?? NullLogger.Instance;
        // Load runs before the instance can be shared, so it works on _pending without taking the
        // lock.
        Load();
    }

    public int Count { get { lock (_gate) return _pending.Count; } }

    public string StorePath => _path;

    public Guid Enqueue(QuasarexEvent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // This id is the key that Acknowledge and RemoveByIds later match on.
        var id = Guid.NewGuid();
        lock (_gate)
        {
            _pending.Add(new QuasarexOutboxItem(id, item));
            // Trimming before the save keeps the file at the limit too: with 500 queued, a new
            // event makes 501, so skip is 1 and the oldest item is dropped.
            TrimUnlocked();
            SaveUnlocked();
        }

        return id;
    }

    /// <summary>
    /// Returns events without their ids, so the result cannot be handed to Acknowledge.
    /// </summary>
    public IReadOnlyList<QuasarexEvent> Peek(int max = MaxFlushBatch)
    {
        lock (_gate)
            return PeekBatchUnlocked(max).Select(i => i.Event).ToList();
    }

    /// <summary>
    /// The returned list is a copy, so later enqueues or trims do not change a batch that is being
    /// sent.
    /// </summary>
    public IReadOnlyList<QuasarexOutboxItem> PeekBatch(int max = MaxFlushBatch)
    {
        lock (_gate)
            return PeekBatchUnlocked(max);
    }

    /// <summary>Serializes all flush attempts; the same batch is never sent twice in parallel.</summary>
    public Task EnterFlushAsync(CancellationToken cancellationToken)
        => _flushGate.WaitAsync(cancellationToken);

    /// <summary>
    /// Must follow a completed EnterFlushAsync, because a SemaphoreSlim with a maximum of 1 throws
    /// SemaphoreFullException when it is released above that maximum.
    /// </summary>
    public void ExitFlush() => _flushGate.Release();

    public void Acknowledge(IReadOnlyList<QuasarexOutboxItem> batch)
    {
        if (batch is null || batch.Count == 0)
            return;

        // Items are matched by id rather than by position, so events enqueued meanwhile stay
        // queued, and items already trimmed are simply not found.
        RemoveByIds(batch.Select(i => i.Id).ToHashSet());
    }

    /// <summary>Removes outbox entries by id.</summary>
    public void RemoveByIds(IEnumerable<Guid> ids)
    {
        // A set passed in by the caller is used as is, and duplicate ids collapse.
        ISet<Guid> idSet = ids as ISet<Guid> ?? ids.ToHashSet();
        if (idSet.Count == 0)
            return;

        lock (_gate)
        {
            // The file is rewritten only if at least one item was actually removed.
            var before = _pending.Count;
            _pending = _pending.Where(i => !idSet.Contains(i.Id)).ToList();
            if (_pending.Count != before)
                SaveUnlocked();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_pending.Count == 0)
                return;
            _pending = new List<QuasarexOutboxItem>();
            SaveUnlocked();
        }
    }

    private IReadOnlyList<QuasarexOutboxItem> PeekBatchUnlocked(int max)
    {
        // Clamp turns 0 or a negative max into 1 and 200 into 50, and Take reads from the front,
        // which holds the oldest items.
        return _pending.Take(Math.Clamp(max, 1, MaxFlushBatch)).ToList();
    }

    private void TrimUnlocked()
    {
        if (_pending.Count <= MaxQueuedEvents)
            return;

        var skip = _pending.Count - MaxQueuedEvents;
        _pending = _pending.Skip(skip).ToList();
        _logger.LogWarning(
            "Quasarex event outbox exceeded {Max}; dropped {Drop} oldest event(s)",
            MaxQueuedEvents,
            skip);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;

            // When CanLoad is false the file is logged and left in place, the outbox starts empty,
            // and the next save overwrites that path.
            if (!ProgramDataAcl.CanLoad(_path))
            {
                _logger.LogError("Refusing untrusted quasarex event outbox at {Path}", _path);
                return;
            }

            var text = File.ReadAllText(_path);
            // A blank file counts as an empty queue, not as corruption.
            if (string.IsNullOrWhiteSpace(text))
            {
                _pending = new List<QuasarexOutboxItem>();
                return;
            }

            if (TryLoadPersisted(text, out var loaded))
            {
                _pending = loaded;
                // The file may hold more than the limit, but this trim does not save, so the file
                // changes only on the next write.
                TrimUnlocked();
                return;
            }

            // Renaming the file keeps the bad content for inspection, and the next save then
            // starts a new file.
            QuarantineCorrupt("deserialize_failed");
            _pending = new List<QuasarexOutboxItem>();
        }
        catch (Exception ex)
        {
            // Read errors and exceptions thrown by the access check or by the parser also end up
            // here and quarantine the file.
            _logger.LogError(ex, "Failed reading quasarex event outbox at {Path}", _path);
            QuarantineCorrupt("load_exception");
            _pending = new List<QuasarexOutboxItem>();
        }
    }

    /// <summary>
    /// Loading is all or nothing: one element that is not an object, or any event without a Kind,
    /// rejects the whole file.
    /// </summary>
    private static bool TryLoadPersisted(string text, out List<QuasarexOutboxItem> items)
    {
        items = new List<QuasarexOutboxItem>();
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return false;

            var result = new List<QuasarexOutboxItem>();
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    return false;

                // This is the wrapper form that SaveUnlocked writes: a string "id" that parses as
                // a Guid plus an "event" property. TryGetProperty matches these names
                // case-sensitively.
                if (element.TryGetProperty("id", out var idProp) &&
                    idProp.ValueKind == JsonValueKind.String &&
                    Guid.TryParse(idProp.GetString(), out var id) &&
                    element.TryGetProperty("event", out var eventProp))
                {
                    var evt = eventProp.Deserialize<QuasarexEvent>(Json);
                    if (evt is null || string.IsNullOrWhiteSpace(evt.Kind))
                        return false;
                    result.Add(new QuasarexOutboxItem(id, evt));
                    continue;
                }

                // Anything else, including an element whose id does not parse, is read as a bare
                // event and given a new id on each load.
                var legacy = element.Deserialize<QuasarexEvent>(Json);
                if (legacy is null || string.IsNullOrWhiteSpace(legacy.Kind))
                    return false;
                result.Add(new QuasarexOutboxItem(Guid.NewGuid(), legacy));
            }

            items = result;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private void QuarantineCorrupt(string reason)
    {
        try
        {
            if (!File.Exists(_path))
                return;

            // The stamp is UTC to the second, and the move overwrites, so a second quarantine in
            // the same second replaces the first.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmss");
            var dest = _path + ".corrupt-" + stamp;
            File.Move(_path, dest, overwrite: true);
            _logger.LogError("Quarantined corrupt quasarex event outbox ({Reason}) to {Dest}", reason, dest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not quarantine corrupt outbox at {Path}", _path);
        }
    }

    private void SaveUnlocked()
    {
        // The whole list is written as an array of id/event objects each time.
        var persisted = _pending.Select(i => new PersistedOutboxItem(i.Id, i.Event)).ToList();
        File.WriteAllText(_path, JsonSerializer.Serialize(persisted, Json));
    }

    /// <summary>
    /// Only the semaphore is released, and the file on disk stays.
    /// </summary>
    public void Dispose() => _flushGate.Dispose();

    /// <summary>
    /// The property names are fixed to "id" and "event" so that TryLoadPersisted finds the wrapper
    /// form.
    /// </summary>
    private sealed record PersistedOutboxItem(
        [property: JsonPropertyName("id")] Guid Id,
        [property: JsonPropertyName("event")] QuasarexEvent Event);
}
