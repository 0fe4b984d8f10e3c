/*
 * Turns persistence observations, temp-script process sightings and post-remediation reappearances
 * into SecurityEvent records appended to the ISecurityEventStore, at most once per dedup key or
 * process id. Each emit method first claims its key with a Guid.Empty placeholder through TryAdd,
 * then swaps in the new event id, and removes the claim if the store append throws so a later call
 * can retry. Two concurrent dictionaries hold these claims and are shared by all callers. The
 * prune methods drop claims whose keys or pids are no longer live, which lets the same item emit
 * again if it comes back.
 */
using System.Collections.Concurrent;
using Guardian.Core.Abstractions;
using Guardian.Core.Events;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Monitoring.Persistence;

public sealed class PersistenceSecurityEventEmitter
{
    /// <summary>
    /// Fixed confidence stamped on each event kind; the causal link written by TryEmitReappearAsync
    /// is given TempScriptConfidence, not ReappearConfidence.
    /// </summary>
    public const double PersistencePollConfidence = 0.75;
    public const double TempScriptConfidence = 0.85;
    public const double ReappearConfidence = 0.8;

    private readonly ISecurityEventStore _store;
    private readonly ILogger<PersistenceSecurityEventEmitter> _logger;
    /// <summary>
    /// Claims keyed case-insensitively, holding both observation DedupKeys and "reappear:" keys;
    /// the value is Guid.Empty while an emit is in flight, then the appended event's id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Guid> _emittedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One claim per process id for temp-script events, kept until PruneTempScriptPids sees the pid
    /// missing from the live set.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _tempScriptByPid = new();

    public PersistenceSecurityEventEmitter(ISecurityEventStore store, ILogger<PersistenceSecurityEventEmitter> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// Returns true as soon as a claim is taken, so it is already true while the append is pending
    /// and stays true only if that append succeeds.
    /// </summary>
    public bool HasEmitted(string dedupKey) => _emittedKeys.ContainsKey(dedupKey);

    public async Task<SecurityEvent?> TryEmitPersistenceAsync(
        PersistenceObservation observation,
        CancellationToken cancellationToken = default)
    {
        // TryAdd is the atomic claim: when callers race on the same key only one builds an event,
        // and every other caller, or any later duplicate, gets null.
        if (!_emittedKeys.TryAdd(observation.DedupKey, Guid.Empty))
        {
            return null;
        }

        var eventType = MapEventType(observation.Mechanism);
        var source = MapSource(observation.Mechanism);
        var observedAt = DateTimeOffset.UtcNow;
        // Falls back to the observation time when the sensor supplied no occurrence time.
        var occurredAt = observation.OccurredAt ?? observedAt;
        var eventId = Guid.NewGuid();

        // Until this line HasEmitted is already true but the stored value is the Guid.Empty
        // placeholder.
        _emittedKeys[observation.DedupKey] = eventId;

        // Metadata copies the observation's entries into a case-insensitive dictionary, and the
        // dedupKey and mechanism entries then overwrite any incoming entries with the same names.
        var securityEvent = new SecurityEvent(
            EventId: eventId,
            EventType: eventType,
            OccurredAt: occurredAt,
            ObservedAt: observedAt,
            Source: source,
            Confidence: PersistencePollConfidence,
            ProcessId: null,
            ParentProcessId: null,
            WindowsSessionId: observation.WindowsSessionId,
            UserSid: observation.UserSid,
            ExecutablePath: observation.ExecutablePath,
            CommandLine: observation.CommandLine,
            SensorCorrelationKey: observation.DedupKey,
            Metadata: new Dictionary<string, string>(observation.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            {
                ["dedupKey"] = observation.DedupKey,
                ["mechanism"] = observation.Mechanism.ToString()
            });

        try
        {
            await _store.AppendEventAsync(securityEvent, cancellationToken);
        }
        catch
        {
            // Releasing the claim on any failure, cancellation included, lets the next call with
            // this key try again; rethrowing leaves the error to the caller.
            _emittedKeys.TryRemove(observation.DedupKey, out _);
            throw;
        }

        _logger.LogInformation(
            "Appended {EventType} source={Source} key={Key} event={EventId}",
            eventType,
            source,
            observation.DedupKey,
            eventId);

        if (!string.IsNullOrWhiteSpace(observation.ExecutablePath))
        {
            _ = SuspiciousHostPathClassifier.IsPayloadOriginPath(observation.ExecutablePath);
        }

        return securityEvent;
    }

    public async Task<SecurityEvent?> TryEmitTempScriptAsync(
        int processId,
        string? hostExecutablePath,
        string? commandLine,
        int? parentProcessId,
        int? windowsSessionId,
        string? userSid,
        DateTimeOffset? processOccurredAt,
        CancellationToken cancellationToken = default)
    {
        // Process launches the classifier does not flag return null without touching any state.
        if (!SuspiciousHostPathClassifier.LooksLikeTempScriptExecution(hostExecutablePath, commandLine))
        {
            return null;
        }

        // A pid already claimed returns null, so a reused pid stays blocked until pruning removes
        // it.
        if (!_tempScriptByPid.TryAdd(processId, Guid.Empty))
        {
            return null;
        }

        // Prefers a payload path pulled from the command line; when extraction returns null the
        // host executable path is reported instead.
        var payloadPath = SuspiciousHostPathClassifier.ExtractPayloadPath(commandLine, hostExecutablePath)
                          ?? hostExecutablePath;
        var observedAt = DateTimeOffset.UtcNow;
        var occurredAt = processOccurredAt ?? observedAt;
        var eventId = Guid.NewGuid();

        _tempScriptByPid[processId] = eventId;

        // "host" is only the host's file name, or an empty string when the path is null or blank;
        // the full path is added below only when present.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["host"] = WindowsFileName(hostExecutablePath) ?? "",
            ["stage"] = "temp-script"
        };
        if (!string.IsNullOrWhiteSpace(hostExecutablePath))
        {
            metadata["hostPath"] = hostExecutablePath!;
        }

        var securityEvent = new SecurityEvent(
            EventId: eventId,
            EventType: "TempScriptExecuted",
            OccurredAt: occurredAt,
            ObservedAt: observedAt,
            Source: "temp-script-monitor",
            Confidence: TempScriptConfidence,
            ProcessId: processId,
            ParentProcessId: parentProcessId,
            WindowsSessionId: windowsSessionId,
            UserSid: userSid,
            ExecutablePath: payloadPath,
            CommandLine: commandLine,
            SensorCorrelationKey: null,
            Metadata: metadata);

        try
        {
            await _store.AppendEventAsync(securityEvent, cancellationToken);
        }
        catch
        {
            // Same rollback as the persistence path, keyed by pid.
            _tempScriptByPid.TryRemove(processId, out _);
            throw;
        }

        _logger.LogInformation(
            "Appended TempScriptExecuted pid={Pid} host={Host} path={Path} event={EventId}",
            processId,
            metadata["host"],
            payloadPath,
            eventId);

        return securityEvent;
    }

    public async Task<SecurityEvent?> TryEmitReappearAsync(
        string path,
        DateTimeOffset vanishedAt,
        DateTimeOffset reappearedAt,
        Guid? priorEventId,
        CancellationToken cancellationToken = default)
    {
        // The vanish time is cut to whole Unix seconds, so two reports of the same vanish at
        // 10:00:05.3 and 10:00:05.9 share one key, while a later vanish of the same path gets a
        // new key.
        var dedupKey = $"reappear:{path}:{vanishedAt.ToUnixTimeSeconds()}";
        if (!_emittedKeys.TryAdd(dedupKey, Guid.Empty))
        {
            return null;
        }

        var eventId = Guid.NewGuid();
        _emittedKeys[dedupKey] = eventId;
        var observedAt = DateTimeOffset.UtcNow;

        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["postRemediationReappear"] = "true",
            ["vanishedAt"] = vanishedAt.ToString("O"),
            ["reappearedAt"] = reappearedAt.ToString("O"),
            ["watchOutcome"] = "reappeared"
        };
        // The prior id is stored in hyphenated "D" format.
        if (priorEventId is { } prior)
        {
            metadata["priorEventId"] = prior.ToString("D");
        }

        var securityEvent = new SecurityEvent(
            EventId: eventId,
            EventType: "ExecutableCreated",
            OccurredAt: reappearedAt,
            ObservedAt: observedAt,
            Source: "post-remediation-watch",
            Confidence: ReappearConfidence,
            ProcessId: null,
            ParentProcessId: null,
            WindowsSessionId: null,
            UserSid: null,
            ExecutablePath: path,
            CommandLine: null,
            SensorCorrelationKey: dedupKey,
            Metadata: metadata);

        try
        {
            await _store.AppendEventAsync(securityEvent, cancellationToken);
        }
        catch
        {
            // Only the event append is rolled back; if the link append below throws, the event
            // stays stored and its claim stays taken.
            _emittedKeys.TryRemove(dedupKey, out _);
            throw;
        }

        // The link runs from the prior event to the new one and is written only after the event
        // itself is stored.
        if (priorEventId is { } priorId)
        {
            var link = new EventLink(
                Guid.NewGuid(),
                priorId,
                eventId,
                "CausallyAssociated",
                TempScriptConfidence,
                observedAt,
                "post-remediation-watch",
                "p7-post-remediation-v1");
            await _store.AppendLinkAsync(link, cancellationToken);
        }

        _logger.LogWarning(
            "Post-remediation reappear path={Path} prior={Prior} event={EventId}",
            path,
            priorEventId,
            eventId);

        return securityEvent;
    }

    public void PruneTempScriptPids(IEnumerable<int> liveProcessIds)
    {
        // A HashSet argument is used as is; any other sequence is copied once so each lookup is a
        // set lookup.
        var live = liveProcessIds as HashSet<int> ?? liveProcessIds.ToHashSet();
        // Keys returns a snapshot, so removing entries inside the loop does not disturb the
        // enumeration.
        foreach (var pid in _tempScriptByPid.Keys)
        {
            if (!live.Contains(pid))
            {
                _tempScriptByPid.TryRemove(pid, out _);
            }
        }
    }

    public void PruneMissingPersistenceKeys(IEnumerable<string> liveDedupKeys)
    {
        // A HashSet argument keeps its own comparer, while a copied set compares
        // case-insensitively to match _emittedKeys.
        var live = liveDedupKeys as HashSet<string>
                   ?? new HashSet<string>(liveDedupKeys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in _emittedKeys.Keys)
        {
            // Reappear keys are not part of the live persistence key set, so they are skipped here
            // and stay claimed.
            if (key.StartsWith("reappear:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!live.Contains(key))
            {
                _emittedKeys.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Only ScheduledTask and WindowsService get specific event types; every other mechanism
    /// becomes PersistenceCreated.
    /// </summary>
    private static string MapEventType(PersistenceMechanism mechanism) => mechanism switch
    {
        PersistenceMechanism.ScheduledTask => "ScheduledTaskCreated",
        PersistenceMechanism.WindowsService => "ServiceCreated",
        _ => "PersistenceCreated"
    };

    /// <summary>
    /// Mechanisms not listed fall back to "service-monitor".
    /// </summary>
    private static string MapSource(PersistenceMechanism mechanism) => mechanism switch
    {
        PersistenceMechanism.ScheduledTask => "scheduled-task-monitor",
        PersistenceMechanism.WindowsService => "windows-service-monitor",
        PersistenceMechanism.RegistryRun => "registry-persistence-monitor",
        PersistenceMechanism.StartupFolder => "startup-persistence-monitor",
        PersistenceMechanism.Wmi => "wmi-persistence-monitor",
        PersistenceMechanism.Bits => "bits-persistence-monitor",
        _ => "service-monitor"
    };

    /// <summary>
    /// Example: "C:/Tools/run.exe/" becomes "C:\Tools\run.exe" and returns "run.exe"; a string with
    /// no separator is returned whole, and "C:\" trims to "C:".
    /// </summary>
    private static string? WindowsFileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var normalized = path.Replace('/', '\\').TrimEnd('\\');
        var index = normalized.LastIndexOf('\\');
        return index < 0 ? normalized : normalized[(index + 1)..];
    }
}
