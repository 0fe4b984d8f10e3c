using Guardian.Core.Models;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Intervention;

/// <summary>
/// A time-bounded lock: processes of a terminated chain must not be
/// restarted until <see cref="RestartLock.ExpiresAt"/>.
/// </summary>
public sealed record RestartLock(
    Guid IncidentId,
    string ToolId,
    IReadOnlyList<string> LockedProcessNames,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<RestartLockIdentity>? LockedIdentities = null,
    string? SessionKey = null)
{
    /// <summary>
    /// Builds a lock from the full parent/child identities, so that a
    /// different executable with the same file name is not treated as
    /// part of the locked chain.
    /// </summary>
    public static RestartLock FromIdentities(
        Guid incidentId,
        string toolId,
        IEnumerable<RestartLockIdentity> identities,
        DateTimeOffset expiresAt,
        string? sessionKey = null)
    {
        // Only strong identities are kept. Names get ".exe" appended, and duplicates are removed
        // by name, path and hash, ignoring case and surrounding spaces on path and hash. The first
        // row of each group wins, so a later duplicate's signer is dropped.
        var list = identities
            .Where(i => i.HasStrongIdentity)
            .Select(i => i with { ProcessName = RestartLockStore.Normalize(i.ProcessName) })
            .GroupBy(i =>
                (
                    i.ProcessName.ToLowerInvariant(),
                    i.ImagePath?.Trim().ToLowerInvariant(),
                    i.FileHashSha256?.Trim().ToLowerInvariant()
                ),
                (key, rows) => rows.First())
            .ToList();

        // Names are derived from the deduplicated identities. Two identities for "tool.exe" at
        // different paths give one name.
        var names = list
            .Select(i => i.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Matching reads only LockedIdentities. LockedProcessNames is carried alongside them.
        return new RestartLock(incidentId, toolId, names, expiresAt, list, sessionKey);
    }
}

/// <summary>
/// In-memory store of active restart locks.
///
/// In-memory locks are authoritative for same-session decisions. Every
/// mutation enqueues a generation-stamped snapshot. A single-reader
/// FIFO channel grants each absorbed generation one durable attempt plus
/// one immediate retry. A failed generation is logged and skipped; the
/// channel remains live, so a later generation can still be written.
/// </summary>
public sealed class RestartLockStore : IAsyncDisposable
{
    private readonly List<RestartLock> _locks = [];
    private readonly object _gate = new();
    private Func<IReadOnlyList<RestartLock>, CancellationToken, Task>? _persistAsync;

    /// <summary>
    /// FIFO durability channel. Generation numbers let the worker skip
    /// snapshots that a newer one already supersedes.
    /// </summary>
    private readonly System.Threading.Channels.Channel<PersistWorkItem>
        _persistChannel = System.Threading.Channels.Channel.CreateUnbounded<PersistWorkItem>(
            new System.Threading.Channels.UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            });

    private readonly ILogger<RestartLockStore>? _logger;
    private readonly System.Threading.CancellationTokenSource _workerCts = new();
    private Task? _persistWorker;
    /// <summary>
    /// _generation only changes under _gate. _durableGeneration and _completedGeneration only move
    /// forward, through AdvanceGeneration. Example: durable 4, then generation 5 fails, so
    /// completed becomes 5 and the store reports unhealthy. A later successful generation 6 moves
    /// both to 6 and makes it healthy again.
    /// </summary>
    private long _generation;
    private long _durableGeneration;
    private long _completedGeneration;
    private int _disposeState;

    public RestartLockStore(ILogger<RestartLockStore>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Maximum lock duration (5 min).
    /// </summary>
    public TimeSpan DefaultLockDuration { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Number of mutation snapshots accepted by this store instance.
    /// Exposed for deterministic tests and diagnostics.
    /// </summary>
    internal long CurrentGeneration
    {
        get
        {
            // Read under _gate because _generation is only written there.
            lock (_gate) return _generation;
        }
    }

    /// <summary>Highest generation confirmed durable.</summary>
    internal long DurableGeneration => System.Threading.Volatile.Read(ref _durableGeneration);

    /// <summary>Highest generation drained by the worker, durable or skipped.</summary>
    internal long CompletedGeneration => System.Threading.Volatile.Read(ref _completedGeneration);

    /// <summary>
    /// False when a drained generation could not be written during
    /// the current worker lifetime.
    /// </summary>
    public bool IsPersistenceHealthy => DurableGeneration >= CompletedGeneration;

    /// <summary>
    /// Attach persistence after the initial load. New mutations enqueue
    /// against the attached writer; the worker also drains anything
    /// enqueued before attachment.
    /// </summary>
    public void AttachPersistence(Func<IReadOnlyList<RestartLock>, CancellationToken, Task> persistAsync)
    {
        ArgumentNullException.ThrowIfNull(persistAsync);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            _persistAsync = persistAsync;
            // The worker starts only once, with the first attach. A later attach swaps the writer
            // the running worker reads, but never starts a second reader.
            _persistWorker ??= Task.Run(() => RunPersistWorkerAsync(_workerCts.Token));
        }
    }

    /// <summary>
    /// Load persisted locks on service restart, dropping expired ones at
    /// load time. Call before <see cref="AttachPersistence"/>.
    /// </summary>
    public void Load(IEnumerable<RestartLock> locks)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            _locks.Clear();
            foreach (var l in locks)
            {
                // A lock expiring exactly at load time counts as expired. This is the same
                // boundary GetActiveLocks uses.
                if (l.ExpiresAt <= now)
                {
                    continue;
                }
                _locks.Add(l);
            }
        }
    }

    public void SetLock(RestartLock restartLock)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            // A re-lock for the same incident OR the same
            // remote-session chain REPLACES the previous lock (e.g. a
            // bootstrap parent-only lock being upgraded to the full
            // chain once a child process is observed).
            _locks.RemoveAll(l =>
                l.IncidentId == restartLock.IncidentId ||
                (!string.IsNullOrWhiteSpace(restartLock.SessionKey) &&
                 string.Equals(l.SessionKey, restartLock.SessionKey,
                     StringComparison.OrdinalIgnoreCase)));
            // After this add, no other lock shares this incident id. Likewise no other lock shares
            // this session key, unless the key is blank.
            _locks.Add(restartLock);
        }
        // The persist call runs outside the lock, and its snapshot is taken separately. It may
        // already include a concurrent mutation, which is still fine because a higher generation
        // never carries an older list.
        EnqueuePersist();
    }

    public IReadOnlyList<RestartLock> GetActiveLocks(DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // Expired locks are pruned in place without enqueuing a snapshot. The persisted list
            // can therefore keep expired entries until the next mutation, and Load drops those on
            // the way back in. The caller gets a copy.
            _locks.RemoveAll(l => l.ExpiresAt <= at);
            return _locks.ToList();
        }
    }

    /// <summary>
    /// True if <paramref name="process"/> matches any active lock.
    /// Basename-only matching is never sufficient.
    /// </summary>
    public bool IsProcessLocked(SessionProcessInfo process, DateTimeOffset? now = null)
    {
        foreach (var l in GetActiveLocks(now))
        {
            if (LockMatchesProcess(l, process))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Convenience overload for name/path/hash checks.</summary>
    public bool IsProcessLocked(
        string processName,
        string? imagePath = null,
        string? fileHashSha256 = null,
        DateTimeOffset? now = null)
        => IsProcessLocked(
            new SessionProcessInfo(0, processName, imagePath, FileHashSha256: fileHashSha256),
            now);

    public void Clear(Guid incidentId)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            // A new generation is enqueued even when nothing was removed.
            _locks.RemoveAll(l => l.IncidentId == incidentId);
        }
        EnqueuePersist();
    }

    /// <summary>
    /// Clears locks for a remote-session chain, matched by session key
    /// or by incident id.
    /// </summary>
    public void ClearSession(string sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return;
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            // IncidentId.ToString("N") is 32 hex digits without hyphens, so a key in that form
            // clears locks by incident id.
            _locks.RemoveAll(l =>
                string.Equals(l.SessionKey, sessionKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(l.IncidentId.ToString("N"), sessionKey, StringComparison.OrdinalIgnoreCase));
        }
        EnqueuePersist();
    }

    /// <summary>
    /// Upgrades a lock to a full remote-session chain lock by attaching
    /// its <see cref="RestartLock.SessionKey"/>.
    /// </summary>
    public void AttachSessionKey(Guid incidentId, string sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return;
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposeState != 0, this);
            for (var i = 0; i < _locks.Count; i++)
            {
                if (_locks[i].IncidentId == incidentId)
                {
                    _locks[i] = _locks[i] with { SessionKey = sessionKey };
                }
            }
        }
        EnqueuePersist();
    }

    /// <summary>
    /// Waits until the worker has drained (written or skipped) the
    /// supplied generation, or the one current at entry when null.
    /// </summary>
    public async Task FlushPersistenceAsync(
        long? throughGeneration = null,
        CancellationToken cancellationToken = default)
    {
        long target;
        Task? worker;
        lock (_gate)
        {
            if (_persistAsync == null)
            {
                return;
            }

            // The target is fixed at entry, so mutations made while waiting are not awaited. A
            // target of 0 means nothing has been enqueued yet.
            target = throughGeneration ?? _generation;
            worker = _persistWorker;
        }

        if (target == 0 || worker == null)
        {
            return;
        }

        // Poll about every millisecond until the target is drained, the token is cancelled, or the
        // worker has ended.
        while (System.Threading.Volatile.Read(ref _completedGeneration) < target)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (worker.IsCompleted)
            {
                // A concurrent Dispose stopped the worker; nothing
                // further will be drained.
                break;
            }
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Stops the persistence worker.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Any later call returns at once, even while the first is
        // still draining.
        if (System.Threading.Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
        {
            return;
        }

        // Complete the writer before waiting so ReadAllAsync ends once the queue is empty.
        // Cancelling first would abort the drain and drop snapshots that are still queued.
        _persistChannel.Writer.TryComplete();
        var worker = _persistWorker;
        if (worker != null)
        {
            // Let the worker drain queued snapshots before cancelling.
            try
            {
                await worker.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        try
        {
            _workerCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        _workerCts.Dispose();
    }

    private void EnqueuePersist()
    {
        Func<IReadOnlyList<RestartLock>, CancellationToken, Task>? persist;
        long generation;
        IReadOnlyList<RestartLock> snapshot;
        lock (_gate)
        {
            persist = _persistAsync;
            // Before persistence is attached, or after disposal starts, mutations neither bump the
            // generation nor enqueue anything.
            if (persist == null || _disposeState != 0)
            {
                return;
            }
            // The generation and the snapshot are taken under the same lock, so a higher
            // generation never carries an older list than a lower one.
            generation = ++_generation;
            snapshot = _locks.ToList();
        }
        // FIFO is off the caller's critical section. Each distinct snapshot
        // gets its own durable attempt; one failed generation cannot leave
        // the channel poisoned for the next mutation.
        _persistChannel.Writer.TryWrite(new PersistWorkItem(generation, snapshot));
    }

    private async Task RunPersistWorkerAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var first in _persistChannel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Coalesce queued snapshots, keeping the newest one.
                var latest = first;
                // Drain everything already queued and keep only the highest generation. Each
                // snapshot is the full lock list, so if generations 3, 4 and 5 are waiting,
                // writing 5 alone also covers 3 and 4.
                while (_persistChannel.Reader.TryRead(out var newer))
                {
                    if (newer.Generation >= latest.Generation)
                    {
                        latest = newer;
                    }
                }

                // A generation at or below the completed mark has already been handled, so it is
                // skipped without a write.
                if (latest.Generation <= System.Threading.Volatile.Read(ref _completedGeneration))
                {
                    AdvanceGeneration(ref _completedGeneration, latest.Generation);
                    continue;
                }

                var persist = _persistAsync;
                if (persist == null)
                {
                    AdvanceGeneration(ref _completedGeneration, latest.Generation);
                    continue;
                }

                try
                {
                    // The write gets CancellationToken.None, so disposal does not cancel an
                    // in-flight write. An OperationCanceledException thrown by the writer is
                    // rethrown below and ends the worker loop.
                    await PersistWithOneRetryAsync(persist, latest).ConfigureAwait(false);
                    // This makes every generation <= latest, including any
                    // coalesced-away older generation, durable.
                    AdvanceGeneration(ref _durableGeneration, latest.Generation);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex,
                        "Restart-lock persistence FAILED: generation {Generation} not durable",
                        latest.Generation);
                }
                finally
                {
                    // Completed advances whether the write succeeded or failed, so
                    // FlushPersistenceAsync also returns after a failed generation. Callers that
                    // need durability must check IsPersistenceHealthy as well.
                    AdvanceGeneration(ref _completedGeneration, latest.Generation);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PersistWithOneRetryAsync(
        Func<IReadOnlyList<RestartLock>, CancellationToken, Task> persist,
        PersistWorkItem item)
    {
        try
        {
            await persist(item.Snapshot, CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "Restart-lock persistence attempt failed for generation {Generation}; retrying once",
                item.Generation);
            // The retry runs immediately, with no delay. A second failure propagates to the
            // worker, which logs it and marks the generation completed but not durable.
            await persist(item.Snapshot, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static void AdvanceGeneration(ref long field, long generation)
    {
        // This is a compare-and-swap maximum, so concurrent callers can never move the value
        // backward.
        while (true)
        {
            var captured = System.Threading.Volatile.Read(ref field);
            if (generation <= captured)
            {
                return;
            }
            if (System.Threading.Interlocked.CompareExchange(
                    ref field, generation, captured) == captured)
            {
                return;
            }
        }
    }


    /// <summary>
    /// Append ".exe" only when it is absent, ignoring case. Example: "notepad" becomes
    /// "notepad.exe", while "Tool.EXE" is unchanged.
    /// </summary>
    internal static string Normalize(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name
            : name + ".exe";

    /// <summary>
    /// Both sides are normalized first, so "notepad" matches "NOTEPAD.EXE".
    /// </summary>
    internal static bool NamesMatch(string pattern, string processName)
    {
        pattern = Normalize(pattern);
        processName = Normalize(processName);
        if (pattern.EndsWith('*'))
        {
            var prefix = pattern.TrimEnd('*');
            return processName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(pattern, processName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Identity-aware match. A process must match a locked identity's
    /// process name AND its path/hash (exact image hash when present,
    /// full image path otherwise) — not the basename alone. Locks
    /// without identities match nothing.
    /// </summary>
    internal static bool LockMatchesProcess(RestartLock restartLock, SessionProcessInfo process)
    {
        var identities = restartLock.LockedIdentities;
        if (identities is { Count: > 0 })
        {
            foreach (var id in identities)
            {
                if (IdentityMatches(id, process))
                {
                    return true;
                }
            }

            // Identities were captured but none matched this process.
            return false;
        }
        return false;
    }

    /// <summary>
    /// A single locked identity matches a live process only when its
    /// process-name pattern matches AND its path/hash agrees.
    /// </summary>
    internal static bool IdentityMatches(RestartLockIdentity locked, SessionProcessInfo process)
    {
        if (!locked.HasStrongIdentity)
        {
            // never match by basename alone.
            return false;
        }

        if (!NamesMatch(locked.ProcessName, process.ProcessName))
        {
            return false;
        }

        // Location/identity is mandatory. A process name alone is never
        // sufficient to treat a different executable as the locked one.
        var wantHash = NormalizeHash(locked.FileHashSha256);
        var gotHash = NormalizeHash(process.FileHashSha256);
        // A hash takes precedence only when both sides have one. A hash mismatch returns false
        // even if the paths are equal. If either hash is missing, the match falls back to the
        // path.
        if (wantHash != null && gotHash != null)
        {
            // Comparison ignores case, so upper- and lower-case hex digests compare equal.
            return string.Equals(wantHash, gotHash, StringComparison.OrdinalIgnoreCase);
        }

        var wantPath = NormalizePath(locked.ImagePath);
        var gotPath = NormalizePath(process.Path);
        // Paths must be present on the locked identity and the live
        // process; otherwise (missing/inaccessible path) fail closed.
        return wantPath != null && gotPath != null &&
               string.Equals(wantPath, gotPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Build lock identities from discovered session processes. Every
    /// row is keyed by name, captured path and available image digest
    /// rather than name alone.
    /// </summary>
    internal static IReadOnlyList<RestartLockIdentity> IdentitiesFromProcesses(
        IEnumerable<SessionProcessInfo> processes)
    {
        // Values are trimmed before grouping. The key ignores case and excludes the signer, so the
        // first row's signer is the one kept.
        return processes
            .Select(p => new RestartLockIdentity(
                Normalize(p.ProcessName),
                string.IsNullOrWhiteSpace(p.Path) ? null : p.Path.Trim(),
                string.IsNullOrWhiteSpace(p.FileHashSha256) ? null : p.FileHashSha256.Trim(),
                string.IsNullOrWhiteSpace(p.Signer) ? null : p.Signer.Trim()))
            .Where(i => i.HasStrongIdentity)
            .GroupBy(i => (
                i.ProcessName.ToLowerInvariant(),
                i.ImagePath?.ToLowerInvariant(),
                i.FileHashSha256?.ToLowerInvariant()),
                (_, rows) => rows.First())
            .ToList();
    }

    internal static IReadOnlyList<RestartLockIdentity> IdentitiesFromTargets(
        IEnumerable<InterventionTarget> targets)
    {
        return targets
            .Select(t => new RestartLockIdentity(
                Normalize(t.ProcessName ?? Path.GetFileName(t.ImagePath) ?? "unknown.exe"),
                string.IsNullOrWhiteSpace(t.ImagePath) ? null : t.ImagePath.Trim(),
                string.IsNullOrWhiteSpace(t.FileHashSha256) ? null : t.FileHashSha256.Trim(),
                string.IsNullOrWhiteSpace(t.Signer) ? null : t.Signer.Trim()))
            .Where(i => i.HasStrongIdentity)
            .GroupBy(i => (
                i.ProcessName.ToLowerInvariant(),
                i.ImagePath?.ToLowerInvariant(),
                i.FileHashSha256?.ToLowerInvariant()),
                (_, rows) => rows.First())
            .ToList();
    }

    private static string? NormalizeHash(string? hash)
        => string.IsNullOrWhiteSpace(hash) ? null : hash.Trim();

    /// <summary>Path normalization for case-insensitive comparison.</summary>
    private static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        // Forward slashes become backslashes, and trailing separators are removed down to three
        // characters, so a drive root survives. Example: "C:/Tools/" becomes "C:\Tools", while
        // "C:\" stays "C:\". Case is handled by the comparison, not here.
        var p = path.Trim().Replace('/', '\\');
        while (p.EndsWith('\\') && p.Length > 3)
        {
            p = p[..^1];
        }

        return p;
    }


    /// <summary>
    /// The snapshot is a fresh list from ToList, so later changes to _locks do not alter a queued
    /// item.
    /// </summary>
    private readonly record struct PersistWorkItem(
        long Generation,
        IReadOnlyList<RestartLock> Snapshot);
}

/// <summary>
/// ScreenConnect remote-session controller: client process patterns
/// and the ScreenConnect.Service exclusion.
/// </summary>
public sealed class ScreenConnectController : RemoteSessionControllerBase
{
    public const string Id = "screenconnect";

    /// <summary>
    /// FirstOrDefault yields null when the bundle has no tool whose ToolId equals "screenconnect"
    /// exactly, compared ordinally and case-sensitively.
    /// </summary>
    public ScreenConnectController(
        Guardian.Core.Intelligence.IntelligenceBundle bundle,
        ISessionProcessOperations processes,
        RestartLockStore locks,
        ILogger<ScreenConnectController> logger)
        : base(
            Id,
            SessionPatternsFromTool(
                bundle.RemoteTools.FirstOrDefault(t => t.ToolId == "screenconnect"),
                "ScreenConnect.WindowsClient.exe",
                "ScreenConnect.ClientService.exe"),
            processes,
            locks,
            logger,
            // ScreenConnect.Service.exe is the installed host service
            // and is left alone.
            protectedServicePatterns: ["ScreenConnect.Service.exe"])
    { }
}
