/*
 * Turns observed processes and remote-session evidence into `SecurityEvent` records and
 * `EventLink`s in an `ISecurityEventStore`. A process can enter through a full first-seen call,
 * through a thin ETW start call, or through a later enrichment call that upgrades a thin record
 * once fuller data is known. Session-state changes are emitted separately. Concurrent dictionaries
 * shared by all paths act as claim-once markers, keyed by pid or by composed strings: a marker is
 * claimed with `TryAdd` before the store write, and in the process and transition paths it is
 * released again if the append throws. `ShouldPersistProcessStart` decides which starts reach the
 * store, yet unstored starts stay tracked and still feed parent lookups, identity events and
 * temp-script detection until `PruneMissingProcesses` drops their pid.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

using Guardian.Core.Abstractions;
using Guardian.Core.Correlation;
using Guardian.Core.Events;
using Guardian.Core.Models;
using Guardian.Core.Updates;
using Guardian.Service.Monitoring.Persistence;
using Guardian.Service.Ipc;

namespace Guardian.Service.Monitoring;

/// <summary>Builds process and first-class remote-session observations from a process snapshot.</summary>
public sealed class ProcessSecurityEventEmitter
{
    private readonly ISecurityEventStore _store;
    private readonly ILogger<ProcessSecurityEventEmitter> _logger;
    /// <summary>
    /// Its `IdentifyBest` result drives four things: the `ToolId` on events, the persistence
    /// filter, the identity metadata and the identity producer events.
    /// </summary>
    private readonly RemoteToolMatcher _matcher;
    /// <summary>
    /// Optional; when null, the temp-script step and the pruning of its pid state are both skipped.
    /// </summary>
    private readonly PersistenceSecurityEventEmitter? _persistenceEmitter;
    /// <summary>
    /// Only consulted after a temp-script event comes back with a non-blank executable path.
    /// </summary>
    private readonly PostRemediationWatch? _postRemediationWatch;
    /// <summary>
    /// Maps each pid to the EventId of the ProcessStarted event built for it, whether stored or
    /// not. It serves as the first-seen deduplication, the parent-link source and the enrichment
    /// anchor. Entries leave only through `PruneMissingProcesses` or when an append fails.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _processEventIds = new();

    /// <summary>Processes that have already been persisted to the store (for parent-link eligibility).</summary>
    private readonly ConcurrentDictionary<int, byte> _persistedProcessIds = new();

    /// <summary>Signature of the producer contract for parent-link linking.</summary>
    public const string SensorParentLinkVersion = "p1-sensor-parent-v1";

    /// <summary>Signature of the identity envelope attached to tool/session observations.</summary>
    public const string IdentityEnrichmentVersion = "p3-identity-v1";

    /// <summary>Signature of session-state transition events (separate from the identity contract).</summary>
    public const string SessionTransitionVersion = "pre-machine-session-transition-v1";
    /// <summary>
    /// Version of an enrichment Link produced when a later
    /// richer observation of the same ProcessId is rebuilt.
    /// Independent from the parent-link, identity and transition contracts
    /// because it carries a different semantic: “later this
    /// exact process was observed with a richer payload”.
    /// </summary>
    public const string ProcessEnrichmentLinkVersion = "pre-machine-etw-enrich-v1";

    /// <summary>
    /// One entry per tool id that has had a RemoteToolFirstSeen event. Matching is
    /// case-insensitive, so "Tool-X" and "tool-x" count as one tool; `PruneMissingProcesses` does
    /// not touch this set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _firstSeenToolIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the form "toolId:windowsSessionId" that gate the RemoteSessionProcessObserved hook,
    /// so it fires once per tool per Windows session.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _sessionStartedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of the form "observationKey|previous-&gt;new|evidenceTicks"; one is claimed per emitted
    /// transition and is removed only if the store append throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _sessionTransitionKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records processes for which a <see cref="SecurityEventTypes.ProcessObservationEnriched"/>
    /// Link has already been emitted, so multiple rebuild ticks
    /// don’t spam the store. Pruned together with
    /// <see cref="_processEventIds"/> when the process exits.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _processEnrichmentEmitted = new();

    /// <summary>Builds the emitter with persistence and matching dependencies.</summary>
    public ProcessSecurityEventEmitter(
        ISecurityEventStore store,
        ILogger<ProcessSecurityEventEmitter> logger,
        RemoteToolMatcher matcher,
        PersistenceSecurityEventEmitter? persistenceEmitter = null,
        PostRemediationWatch? postRemediationWatch = null)
    {
        _store = store;
        _logger = logger;
        _matcher = matcher;
        _persistenceEmitter = persistenceEmitter;
        _postRemediationWatch = postRemediationWatch;
    }

    /// <summary>Whether a ProcessStarted/ProcessObserved event has already been emitted for this process.</summary>
    public bool HasEmittedProcess(int processId) => _processEventIds.ContainsKey(processId);

    /// <summary>Attempts to look up the emitted event ID for a process without creating a new event.</summary>
    public bool TryGetEventId(int processId, out Guid eventId)
        => _processEventIds.TryGetValue(processId, out eventId);

    /// <summary>Emits an observation for a process the first time it is seen (idempotent by process id).</summary>
    public async Task<SecurityEvent?> TryEmitProcessStartedAsync(
        ObservedProcess process,
        string source,
        double confidence,
        CancellationToken cancellationToken = default)
    {
        // A cheap early exit before matching and the file-signature work in
        // `StampCapturedInstallTrust`. The actual race guard is the `TryAdd` further down.
        if (_processEventIds.ContainsKey(process.ProcessId))
        {
            return null;
        }

        var observedAt = DateTimeOffset.UtcNow;
        // Falls back to the observation time when the creation time is unknown, so `OccurredAt` is
        // never empty.
        var occurredAt = process.CreationTime ?? observedAt;
        var identityMatch = _matcher.IdentifyBest(process);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["processName"] = process.ProcessName,
            ["signatureState"] = process.SignatureState
        };
        // `IsElevated` is nullable; when it is unknown the key is left out rather than written as
        // "false".
        if (process.IsElevated is { } elevated)
        {
            metadata["elevated"] = elevated ? "true" : "false";
        }
        if (!string.IsNullOrWhiteSpace(process.CompanyName))
        {
            metadata["companyName"] = process.CompanyName;
        }
        if (!string.IsNullOrWhiteSpace(process.ProductVersion))
        {
            metadata["productVersion"] = process.ProductVersion;
        }
        ApplyIdentityMetadata(metadata, identityMatch);
        // Can query the parent process and verify package signatures, so it runs before the pid is
        // claimed, keeping the claim window short.
        StampCapturedInstallTrust(metadata, process);

        var eventType = SecurityEventTypes.ProcessStarted;
        var eventId = Guid.NewGuid();
        // Two callers racing on the same pid can both pass the first check; only one `TryAdd`
        // wins, and the loser returns null without writing anything.
        if (!_processEventIds.TryAdd(process.ProcessId, eventId))
        {
            return null;
        }

        var securityEvent = new SecurityEvent(
            EventId: eventId,
            EventType: eventType,
            OccurredAt: occurredAt,
            ObservedAt: observedAt,
            Source: source,
            Confidence: confidence,
            ProcessId: process.ProcessId,
            ParentProcessId: process.ParentProcessId,
            WindowsSessionId: process.WindowsSessionId,
            UserSid: process.UserSid,
            ExecutablePath: process.Path,
            CommandLine: process.CommandLine,
            ToolId: identityMatch is { IdentityLevel: >= IdentityLevel.HeuristicComposite } ? identityMatch.Identity.ToolId : null,
            FileHash: process.FileHashSha256,
            Signer: process.Signer,
            IntegrityLevel: process.IntegrityLevel,
            Metadata: metadata);

        // Routine background processes are tracked for remote detection,
        // but only processes worth keeping are written to the store.
        try
        {
            // The try covers only the append. If it throws, the pid claim is released so a later
            // snapshot can retry, and the exception still reaches the caller.
            if (ShouldPersistProcessStart(process, identityMatch))
            {
                await _store.AppendEventAsync(securityEvent, cancellationToken);
                // Recording the pid here is what lets `persisted` below, and later child links,
                // know that this start exists in the store.
                _persistedProcessIds[process.ProcessId] = 0;
            }
        }
        catch
        {
            _processEventIds.TryRemove(process.ProcessId, out _);
            throw;
        }

        // Only a stored child gets a ParentProcess link; a filtered child is tracked but left
        // unlinked.
        var persisted = _persistedProcessIds.ContainsKey(process.ProcessId);
        _logger.LogDebug(
            "ProcessStarted tracked pid={ProcessId} source={Source} event={EventId} tool={ToolId} identity={Identity} persisted={Persisted}",
            process.ProcessId,
            source,
            securityEvent.EventId,
            securityEvent.ToolId ?? "-",
            identityMatch?.IdentityLevel.ToString() ?? "Unknown",
            persisted);

        if (persisted)
        {
            await TryAppendParentLinkAsync(securityEvent, cancellationToken);
        }

        // Both steps run whether or not the start was stored. An unstored process whose match
        // level is above Unknown can therefore still produce RemoteToolFirstSeen or session hook
        // events.
        await TryEmitIdentityProducerEventsAsync(process, identityMatch, source, observedAt, cancellationToken);
        await TryEmitTempScriptAsync(process, securityEvent, cancellationToken);

        // Returned even when the filter skipped the store, so callers always see the tracked
        // event.
        return securityEvent;
    }

    /// <summary>
    /// Lightweight ProcessStarted from ETW: PID, image name, confidence 0.95.
    /// The event is tracked for the process id and written to the store only
    /// when <see cref="ShouldPersistProcessStart"/> considers it worth keeping.
    /// </summary>
    public async Task<SecurityEvent?> TryEmitMinimalProcessStartedAsync(
        int processId,
        DateTimeOffset occurredAt,
        string? imageName = null,
        double confidence = 0.95,
        int? parentProcessId = null,
        int? windowsSessionId = null,
        string? userSid = null,
        CancellationToken cancellationToken = default)
    {
        // Non-positive pids are rejected, as are pids already tracked by either start path.
        if (processId <= 0 || _processEventIds.ContainsKey(processId))
        {
            return null;
        }

        var observedAt = DateTimeOffset.UtcNow;
        // For example, "C:\Tools\x.exe " is trimmed to "x.exe", while a blank image name for pid
        // 1234 gives "pid-1234".
        var processName = string.IsNullOrWhiteSpace(imageName)
            ? $"pid-{processId}"
            : Path.GetFileName(imageName.Trim());
        // The "minimal"="true" marker is what `TryEmitProcessEnrichmentAsync` checks to decide
        // whether a later full observation is an upgrade of this record.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["processName"] = processName,
            ["minimal"] = "true",
            ["etw"] = "true",
            ["signatureState"] = "Unknown"
        };
        if (!string.IsNullOrWhiteSpace(imageName))
        {
            metadata["etwImageName"] = imageName;
        }

        var eventId = Guid.NewGuid();
        // Same claim race as the full path: whichever caller adds the pid first owns it, and the
        // other returns null.
        if (!_processEventIds.TryAdd(processId, eventId))
        {
            return null;
        }

        var securityEvent = new SecurityEvent(
            EventId: eventId,
            EventType: SecurityEventTypes.ProcessStarted,
            OccurredAt: occurredAt,
            ObservedAt: observedAt,
            Source: "process-start-etw",
            Confidence: confidence,
            ProcessId: processId,
            ParentProcessId: parentProcessId,
            WindowsSessionId: windowsSessionId,
            UserSid: userSid,
            ExecutablePath: string.IsNullOrWhiteSpace(imageName) ? null : imageName,
            SensorCorrelationKey: $"etw-pid-{processId}-{occurredAt.UtcTicks}",
            Metadata: metadata);

        // Builds a thin `ObservedProcess` so the same matcher and filter apply. It has no
        // elevation or integrity level, so only an identity match or a temp/download path with a
        // listed extension can make it persist.
        var metadataProcess = new ObservedProcess
        {
            ProcessId = processId,
            ProcessName = processName,
            Path = string.IsNullOrWhiteSpace(imageName) ? null : imageName,
            ParentProcessId = parentProcessId,
            WindowsSessionId = windowsSessionId,
            UserSid = userSid,
            CreationTime = occurredAt
        };
        var identityMatch = _matcher.IdentifyBest(metadataProcess);
        // Unlike the full path, neither the parent link, the identity events nor the temp-script
        // check run here; they are left to the enrichment call.
        if (ShouldPersistProcessStart(metadataProcess, identityMatch))
        {
            try
            {
                await _store.AppendEventAsync(securityEvent, cancellationToken);
                _persistedProcessIds[processId] = 0;
            }
            catch
            {
                // Releasing the claim on failure lets a later ETW or snapshot observation of the
                // pid start over.
                _processEventIds.TryRemove(processId, out _);
                throw;
            }
            _logger.LogDebug(
                "Appended minimal ProcessStarted pid={ProcessId} source={Source} event={EventId} occurredAt={OccurredAt}",
                processId,
                "process-start-etw",
                securityEvent.EventId,
                occurredAt);
        }
        else
        {
            _logger.LogTrace(
                "Skipped persisting routine ETW ProcessStarted pid={ProcessId} image={Image}",
                processId,
                imageName);
        }

        // Returned whether or not it was stored; the caller cannot tell the two apart from the
        // return value.
        return securityEvent;
    }

    /// <summary>
    /// Rebuilds a fully-populated ProcessStarted event for a
    /// previously minimal observation, links it to the original
    /// via ProcessObservationEnriched, and triggers parent /
    /// producer chains like a regular first-seen event would.
    ///
    /// No-ops when:
    /// - the pid was never seen
    /// - the original was already full (no "minimal" marker)
    /// - we've already applied an enrichment link
    /// </summary>
    public async Task<SecurityEvent?> TryEmitProcessEnrichmentAsync(
        ObservedProcess process,
        CancellationToken cancellationToken = default)
    {
        // Enrichment requires an earlier claim by one of the start paths; an untracked pid belongs
        // on the first-seen path instead.
        if (!_processEventIds.TryGetValue(process.ProcessId, out var originalEventId))
        {
            // Nothing seen yet for this exact pid: fall through to the
            // regular first-seen path.
            return null;
        }
        // The marker is claimed before the store lookup, so concurrent ticks for one pid cannot
        // both enrich it. The failure branches below release it again.
        if (!_processEnrichmentEmitted.TryAdd(process.ProcessId, 0))
        {
            // Already enriched for this pid: avoid emit storms when the
            // producer keeps calling us every tick.
            return null;
        }

        var observedAt = DateTimeOffset.UtcNow;
        var identityMatch = _matcher.IdentifyBest(process);
        // The filter is evaluated once on the full data, because the thin start may have been
        // filtered for lack of elevation, integrity or path details.
        var shouldPersist = ShouldPersistProcessStart(process, identityMatch);

        // First check what the original event looked like. If the
        // original was persisted, record a Link. If the original was
        // not persisted and the process is still routine, nothing is
        // written to the store.
        var original = await _store.GetEventAsync(originalEventId, cancellationToken);
        // Null means the store holds no event under the tracked id, i.e. the thin start was
        // filtered out when it arrived.
        if (original is null)
        {
            // Original wasn't persisted (filtered as noise); there is no
            // anchor for a link. The identity-producer chain still runs
            // so the agent state stays correct.
            if (!shouldPersist)
            {
                // The process is still routine with full data, so nothing is stored. Identity and
                // temp-script handling still run with a null start event.
                await TryEmitIdentityProducerEventsAsync(
                    process, identityMatch, "process-start-enrichment", observedAt, cancellationToken);
                await TryEmitTempScriptAsync(process, null, cancellationToken);
                return null;
            }
            // The full data now passes the filter, so the first stored record for this pid is
            // written here, marked "etwEnriched".
            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["processName"] = process.ProcessName,
                ["signatureState"] = process.SignatureState,
                ["etwEnriched"] = "true"
            };
            if (process.IsElevated is { } elevated)
            {
                metadata["elevated"] = elevated ? "true" : "false";
            }
            if (!string.IsNullOrWhiteSpace(process.CompanyName))
            {
                metadata["companyName"] = process.CompanyName;
            }
            if (!string.IsNullOrWhiteSpace(process.ProductVersion))
            {
                metadata["productVersion"] = process.ProductVersion;
            }
            ApplyIdentityMetadata(metadata, identityMatch);
            StampCapturedInstallTrust(metadata, process);

            // Reuses the tracked id, so `_processEventIds` (pid → this id) and any later
            // ParentProcess link from a child now resolve to a stored event.
            var full = new SecurityEvent(
                EventId: originalEventId,
                EventType: SecurityEventTypes.ProcessStarted,
                OccurredAt: process.CreationTime ?? observedAt,
                ObservedAt: observedAt,
                Source: "process-start-enrichment",
                Confidence: 0.9,
                ProcessId: process.ProcessId,
                ParentProcessId: process.ParentProcessId,
                WindowsSessionId: process.WindowsSessionId,
                UserSid: process.UserSid,
                ExecutablePath: process.Path,
                CommandLine: process.CommandLine,
                ToolId: identityMatch is { IdentityLevel: >= IdentityLevel.HeuristicComposite }
                    ? identityMatch.Identity.ToolId : null,
                FileHash: process.FileHashSha256,
                Signer: process.Signer,
                IntegrityLevel: process.IntegrityLevel,
                SensorCorrelationKey: $"etw-pid-{process.ProcessId}-{(process.CreationTime ?? observedAt).UtcTicks}",
                Metadata: metadata);
            // A failure releases only the enrichment marker; the pid stays claimed in
            // `_processEventIds`, so the next tick comes back through this method.
            try
            {
                await _store.AppendEventAsync(full, cancellationToken);
                _persistedProcessIds[process.ProcessId] = 0;
            }
            catch
            {
                _processEnrichmentEmitted.TryRemove(process.ProcessId, out _);
                throw;
            }
            // The event was just stored, so it may now take its own parent link like a first-seen
            // start.
            await TryAppendParentLinkAsync(full, cancellationToken);
            await TryEmitIdentityProducerEventsAsync(
                process, identityMatch, "process-start-enrichment", observedAt, cancellationToken);
            await TryEmitTempScriptAsync(process, full, cancellationToken);
            return full;
        }

        // Only `TryEmitMinimalProcessStartedAsync` writes this marker, so an original from the
        // full first-seen path or from the branch above reads as already full.
        var isMinimalOriginal = original.Metadata is not null
                                && original.Metadata.TryGetValue("minimal", out var marker)
                                && string.Equals(marker, "true", StringComparison.OrdinalIgnoreCase);
        if (!isMinimalOriginal)
        {
            // Original event is already full. Skip — no enrichment,
            // no producer signals, no duplication.
            _processEnrichmentEmitted.TryRemove(process.ProcessId, out _);
            return null;
        }

        if (!shouldPersist)
        {
            // Do not create a second full event for a routine process;
            // the minimal event remains as the sole forensic pulse.
            await TryEmitIdentityProducerEventsAsync(
                process, identityMatch, "process-start-enrichment", observedAt, cancellationToken);
            // The stored thin event is passed so the temp-script detector can reuse its
            // `OccurredAt`.
            await TryEmitTempScriptAsync(process, original, cancellationToken);
            return null;
        }

        // "D" formatting gives the 36-character hyphenated form, so the enriched record names its
        // original even without the link.
        var enrichedMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["processName"] = process.ProcessName,
            ["signatureState"] = process.SignatureState,
            ["enrichesEventId"] = originalEventId.ToString("D")
        };
        if (process.IsElevated is { } enrichedElevated)
        {
            enrichedMetadata["elevated"] = enrichedElevated ? "true" : "false";
        }
        if (!string.IsNullOrWhiteSpace(process.CompanyName))
        {
            enrichedMetadata["companyName"] = process.CompanyName;
        }
        if (!string.IsNullOrWhiteSpace(process.ProductVersion))
        {
            enrichedMetadata["productVersion"] = process.ProductVersion;
        }
        ApplyIdentityMetadata(enrichedMetadata, identityMatch);
        StampCapturedInstallTrust(enrichedMetadata, process);

        // A separate event with a new id and its own type is written next to the unchanged thin
        // one. Confidence is raised to at least 0.9: an original of 0.95 stays 0.95, while 0.7
        // becomes 0.9.
        var enrichedEvent = new SecurityEvent(
            EventId: Guid.NewGuid(),
            EventType: SecurityEventTypes.ProcessObservationEnriched,
            OccurredAt: process.CreationTime ?? original.OccurredAt,
            ObservedAt: observedAt,
            Source: "process-start-enrichment",
            Confidence: Math.Max(original.Confidence, 0.9),
            ProcessId: process.ProcessId,
            ParentProcessId: process.ParentProcessId,
            WindowsSessionId: process.WindowsSessionId,
            UserSid: process.UserSid,
            ExecutablePath: process.Path,
            CommandLine: process.CommandLine,
            ToolId: identityMatch is { IdentityLevel: >= IdentityLevel.HeuristicComposite }
                ? identityMatch.Identity.ToolId : null,
            FileHash: process.FileHashSha256,
            Signer: process.Signer,
            IntegrityLevel: process.IntegrityLevel,
            SensorCorrelationKey: original.SensorCorrelationKey,
            Metadata: enrichedMetadata);

        try
        {
            // The event and its Enriches link are appended in one try; a failure in either clears
            // the marker so a later tick can try again.
            await _store.AppendEventAsync(enrichedEvent, cancellationToken);
            var link = new EventLink(
                LinkId: Guid.NewGuid(),
                FromEventId: originalEventId,
                ToEventId: enrichedEvent.EventId,
                RelationType: "Enriches",
                Confidence: 0.95,
                CreatedAt: observedAt,
                Source: "process-start-enrichment",
                CorrelationVersion: ProcessEnrichmentLinkVersion);
            await _store.AppendLinkAsync(link, cancellationToken);
        }
        catch
        {
            _processEnrichmentEmitted.TryRemove(process.ProcessId, out _);
            throw;
        }

        // The child link points at the enriched event, and its parent side is looked up through
        // `_processEventIds` as usual.
        await TryAppendParentLinkAsync(enrichedEvent, cancellationToken);
        await TryEmitIdentityProducerEventsAsync(
            process, identityMatch, "process-start-enrichment", observedAt, cancellationToken);
        await TryEmitTempScriptAsync(process, enrichedEvent, cancellationToken);

        _logger.LogDebug(
            "Appended ProcessObservationEnriched pid={ProcessId} original={Original} enriched={Enriched}",
            process.ProcessId, originalEventId, enrichedEvent.EventId);
        return enrichedEvent;
    }

    /// <summary>
    /// Ensure install/update handoffs stay attributable to a verified Guardian package.
    /// </summary>
    private static void StampCapturedInstallTrust(
        Dictionary<string, string> metadata,
        ObservedProcess process)
    {
        // The parent image lookup runs on every operating system; only the package check below is
        // limited to Windows.
        if (process.ParentProcessId is { } parentProcessId)
        {
            var parentImage = PipeClientIdentity.TryGetProcessImagePath(parentProcessId);
            if (!string.IsNullOrWhiteSpace(parentImage))
            {
                metadata["parentImage"] = parentImage;
            }
        }

        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var guardianInstallLocations = OwnInstallLocations.CreateDefault();
        // Unless the start looks like it could carry one of this product's own packages (judged
        // from its path, command line and install locations), no signature verification is done.
        if (!OwnInstallTrust.MayCarryVerifiedPackage(
                "ProcessStarted",
                process.Path,
                process.CommandLine,
                guardianInstallLocations))
        {
            return;
        }

        // Verification stops at the first package that passes. If none pass,
        // "guardianPackageAuthenticode" is simply absent; no "invalid" value is written.
        foreach (var packagePath in OwnInstallTrust.EnumeratePackagePaths(process.CommandLine))
        {
            if (AuthenticodeVerifier.VerifyFile(packagePath).Success)
            {
                metadata["guardianPackageAuthenticode"] = "valid";
                break;
            }
        }
    }

    /// <summary>
    /// Keep persistent evidence bounded: ETW exposes every process before the
    /// debounced observation engine proves it is worth keeping.
    /// </summary>
    internal static bool ShouldPersistProcessStart(ObservedProcess process, RemoteToolMatch? identityMatch)
    {
        // This is the same threshold that fills `ToolId`, so every start that carries a `ToolId`
        // is also persisted.
        if (identityMatch is { IdentityLevel: >= IdentityLevel.HeuristicComposite })
        {
            return true;
        }

        // An unknown (null) elevation state does not count as elevated.
        if (process.IsElevated == true)
        {
            return true;
        }
        // Matched case-insensitively against the exact strings "High" and "System"; other labels
        // fall through to the path rules.
        if (string.Equals(process.IntegrityLevel, "High", StringComparison.OrdinalIgnoreCase)
            || string.Equals(process.IntegrityLevel, "System", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A start with no known path cannot pass the remaining rules, so it is dropped here.
        var path = process.Path ?? string.Empty;
        if (path.Length == 0)
        {
            return false;
        }
        var inUserWritableTemp = path.Contains("\\Downloads\\", StringComparison.OrdinalIgnoreCase)
                                 || path.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase)
                                 || path.Contains("\\AppData\\Local\\Temp\\", StringComparison.OrdinalIgnoreCase);
        if (!inUserWritableTemp)
        {
            return false;
        }

        var extension = Path.GetExtension(path);
        return extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".msi", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".bat", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".ps1", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".scr", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Emits a discrete session-state transition when state advances.</summary>
    public async Task<SecurityEvent?> TryEmitSessionStateTransitionAsync(
        RemoteSessionState previousState,
        RemoteSessionEvidence evidence,
        ObservedProcess? representativeProcess = null,
        bool? recentlyIntroduced = null,
        string source = "process-reconcile",
        CancellationToken cancellationToken = default,
        string? detectionRule = null,
        string? observationKey = null)
    {
        string? eventType = null;
        // Only two steps emit: any state below SessionSuspected moving to SessionSuspected, and
        // SessionSuspected moving to SessionConfirmed. A jump straight from below Suspected to
        // Confirmed, or no change at all, returns null. The `<` test depends on the enum's numeric
        // order.
        if (previousState < RemoteSessionState.SessionSuspected && evidence.State == RemoteSessionState.SessionSuspected)
        {
            eventType = SecurityEventTypes.RemoteSessionSuspected;
        }
        else if (previousState == RemoteSessionState.SessionSuspected && evidence.State == RemoteSessionState.SessionConfirmed)
        {
            eventType = SecurityEventTypes.RemoteSessionConfirmed;
        }

        if (eventType is null)
        {
            return null;
        }

        // An explicit `observationKey` argument wins, then the evidence's own key, then its
        // `ToolId`.
        var key = observationKey ?? evidence.ObservationKey ?? evidence.ToolId;
        var rule = detectionRule ?? evidence.DetectionRule;
        // For example, "tool-x|SessionSuspected->SessionConfirmed|<evidence ticks>". The same step
        // with a newer evidence timestamp produces a new key and emits again.
        var transitionKey = $"{key}|{previousState}->{evidence.State}|{evidence.ObservedAt.UtcTicks}";
        if (!_sessionTransitionKeys.TryAdd(transitionKey, 0))
        {
            return null;
        }

        var observedAt = DateTimeOffset.UtcNow;
        // `OccurredAt` is the evidence time, while `ObservedAt` is when this emitter ran.
        var occurredAt = evidence.ObservedAt;
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["previousState"] = previousState.ToString(),
            ["newState"] = evidence.State.ToString(),
            ["transitionVersion"] = SessionTransitionVersion,
            ["evidenceSummary"] = evidence.EvidenceSummary ?? string.Empty,
            ["observationKey"] = key
        };
        if (!string.IsNullOrWhiteSpace(rule))
        {
            metadata["detectionRule"] = rule;
        }
        if (recentlyIntroduced == true)
        {
            metadata["recentlyIntroduced"] = "true";
        }
        if (evidence.ProcessNames is { Count: > 0 })
        {
            metadata["processNames"] = string.Join(',', evidence.ProcessNames);
        }
        // The "O" format is round-trip ISO 8601 with the offset, so the value parses back exactly.
        if (representativeProcess?.CreationTime is { } supportProcessCreatedAt)
        {
            metadata["supportProcessCreatedAt"] = supportProcessCreatedAt.ToString("O");
        }
        if (evidence.WindowsSessionId is { } windowsSessionIdForMetadata)
        {
            metadata["windowsSessionId"] = windowsSessionIdForMetadata.ToString();
        }

        // Session id and user sid come from the evidence first and the representative process
        // second. The correlation key leaves out the timestamp, so repeated transitions of one key
        // and state share it.
        var securityEvent = new SecurityEvent(
            EventId: Guid.NewGuid(),
            EventType: eventType,
            OccurredAt: occurredAt,
            ObservedAt: observedAt,
            Source: source,
            Confidence: evidence.Confidence,
            ProcessId: representativeProcess?.ProcessId,
            ParentProcessId: representativeProcess?.ParentProcessId,
            WindowsSessionId: evidence.WindowsSessionId ?? representativeProcess?.WindowsSessionId,
            UserSid: evidence.UserSid ?? representativeProcess?.UserSid,
            ExecutablePath: representativeProcess?.Path,
            CommandLine: representativeProcess?.CommandLine,
            ToolId: evidence.ToolId,
            FileHash: representativeProcess?.FileHashSha256,
            Signer: representativeProcess?.Signer,
            IntegrityLevel: representativeProcess?.IntegrityLevel,
            SensorCorrelationKey: $"session-transition:{key}:{evidence.State}",
            Metadata: metadata);

        // Releasing the transition key on failure lets the same evidence emit on a later reconcile
        // pass.
        try
        {
            await _store.AppendEventAsync(securityEvent, cancellationToken);
        }
        catch
        {
            _sessionTransitionKeys.TryRemove(transitionKey, out _);
            throw;
        }
        _logger.LogInformation(
            "Remote session transition {Previous}→{Next} key={Key} tool={ToolId} rule={Rule} event={EventType} id={EventId}",
            previousState,
            evidence.State,
            key,
            evidence.ToolId,
            rule ?? "(none)",
            eventType,
            securityEvent.EventId);
        return securityEvent;
    }

    /// <summary>Emits a first-seen event for a known tool and a session hook event for verified session tools.</summary>
    private async Task TryEmitIdentityProducerEventsAsync(
        ObservedProcess process,
        RemoteToolMatch? identityMatch,
        string source,
        DateTimeOffset observedAt,
        CancellationToken cancellationToken)
    {
        // Only null and Unknown are rejected. A match below HeuristicComposite still gets here, so
        // a first-seen event can name a tool that the ProcessStarted event left without a
        // `ToolId`.
        if (identityMatch is null || identityMatch.IdentityLevel == IdentityLevel.Unknown)
        {
            return;
        }

        var identity = identityMatch.Identity;
        // Claimed once per tool for the emitter's lifetime, across all processes and sessions.
        if (_firstSeenToolIds.TryAdd(identity.ToolId, 0))
        {
            var firstSeenMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["identityLevel"] = identity.IdentityLevel.ToString(),
                ["identityVersion"] = IdentityEnrichmentVersion,
                ["displayName"] = identity.DisplayName,
                ["processName"] = process.ProcessName
            };
            if (identity.IsRecentlyIntroduced)
            {
                firstSeenMetadata["recentlyIntroduced"] = "true";
            }
            if (identity.CorroborationSignals.Count > 0)
            {
                firstSeenMetadata["corroboration"] = string.Join(',', identity.CorroborationSignals);
            }

            // Prefers the file creation time over the process start, so the event dates when the
            // tool appeared on disk.
            var firstSeenEvent = new SecurityEvent(
                EventId: Guid.NewGuid(),
                EventType: SecurityEventTypes.RemoteToolFirstSeen,
                OccurredAt: process.FileCreationTime ?? process.CreationTime ?? observedAt,
                ObservedAt: observedAt,
                Source: source,
                Confidence: identity.Confidence,
                ProcessId: process.ProcessId,
                ExecutablePath: process.Path,
                ToolId: identity.ToolId,
                FileHash: process.FileHashSha256,
                Signer: process.Signer,
                Metadata: firstSeenMetadata);
            await _store.AppendEventAsync(firstSeenEvent, cancellationToken);
            _logger.LogInformation(
                "RemoteToolFirstSeen tool={ToolId} level={Level} recentlyIntroduced={Recent}",
                identity.ToolId, identity.IdentityLevel, identity.IsRecentlyIntroduced);
        }

        // Only tools whose identity carries a session hint get the per-session hook event.
        if (!identity.SessionEvidenceHint)
        {
            return;
        }

        // For example, "tool-x:1", or "tool-x:unknown" when the session id is null; every process
        // of a tool with an unknown session shares that one key.
        var hookKey = $"{identity.ToolId}:{process.WindowsSessionId?.ToString() ?? "unknown"}";
        if (!_sessionStartedKeys.TryAdd(hookKey, 0))
        {
            return;
        }

        var sessionMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["identityLevel"] = identity.IdentityLevel.ToString(),
            ["identityVersion"] = IdentityEnrichmentVersion,
            ["sessionEvidenceHint"] = "true",
            ["processName"] = process.ProcessName,
            ["sessionEvidenceKind"] = "processObserved"
        };
        if (identity.IsRecentlyIntroduced)
        {
            sessionMetadata["recentlyIntroduced"] = "true";
        }

        // Confidence is capped lower than the identity's own. A verified tool at 0.8 gives 0.55,
        // while any other level at 0.3 keeps 0.3.
        var sessionEvent = new SecurityEvent(
            EventId: Guid.NewGuid(),
            EventType: SecurityEventTypes.RemoteSessionProcessObserved,
            OccurredAt: process.CreationTime ?? observedAt,
            ObservedAt: observedAt,
            Source: source,
            Confidence: identity.IdentityLevel == IdentityLevel.VerifiedTool
                ? Math.Min(0.55, identity.Confidence)
                : Math.Min(0.4, identity.Confidence),
            ProcessId: process.ProcessId,
            WindowsSessionId: process.WindowsSessionId,
            UserSid: process.UserSid,
            ExecutablePath: process.Path,
            ToolId: identity.ToolId,
            Signer: process.Signer,
            IntegrityLevel: process.IntegrityLevel,
            Metadata: sessionMetadata);
        await _store.AppendEventAsync(sessionEvent, cancellationToken);
        _logger.LogDebug("RemoteSessionProcessObserved hook tool={ToolId} level={Level}", identity.ToolId, identity.IdentityLevel);
    }

    /// <summary>Appends a link between the tracked parent process and this child when lineage is known.</summary>
    private async Task TryAppendParentLinkAsync(SecurityEvent childEvent, CancellationToken cancellationToken)
    {
        // A child with no recorded parent pid gets no link.
        if (childEvent.ParentProcessId is not int parentProcessId)
            return;

        // The parent only has to be tracked, not stored; the link takes whatever EventId is held
        // for that pid right now.
        if (!_processEventIds.TryGetValue(parentProcessId, out var parentEventId))
            return;

        // `Source` is copied from the child, so links from the first-seen and the enrichment paths
        // can be told apart.
        var link = new EventLink(
            LinkId: Guid.NewGuid(),
            FromEventId: parentEventId,
            ToEventId: childEvent.EventId,
            RelationType: EventLinkRelationTypes.ParentProcess,
            Confidence: 0.9,
            CreatedAt: DateTimeOffset.UtcNow,
            Source: childEvent.Source,
            CorrelationVersion: SensorParentLinkVersion);

        await _store.AppendLinkAsync(link, cancellationToken);
        _logger.LogDebug(
            "Appended ParentProcess link {LinkId}: {From} → {To}",
            link.LinkId,
            parentEventId,
            childEvent.EventId);
    }

    /// <summary>Stops tracking process-restart deduplication when pids exit.</summary>
    public void PruneMissingProcesses(IEnumerable<int> liveProcessIds)
    {
        // A `HashSet` passed in is reused as is; any other sequence is copied once so the lookups
        // below are constant time.
        var liveIds = liveProcessIds as HashSet<int> ?? liveProcessIds.ToHashSet();

        // Enumerating Keys on a ConcurrentDictionary takes a snapshot, so removing entries inside
        // the loop is allowed. _persistedProcessIds is pruned together with _processEventIds.
        foreach (var processId in _processEventIds.Keys)
        {
            if (!liveIds.Contains(processId))
            {
                // All three per-pid markers are dropped together, so a reused pid is treated as a
                // brand-new process on its next start.
                _processEventIds.TryRemove(processId, out _);
                _processEnrichmentEmitted.TryRemove(processId, out _);
                _persistedProcessIds.TryRemove(processId, out _);
            }
        }

        // The temp-script detector's own pid state is pruned against the same live set.
        _persistenceEmitter?.PruneTempScriptPids(liveIds);
    }

    /// <summary>
    /// Hands the process to the temp-script detector and watches the path of
    /// any emitted TempScriptObserved event for post-remediation tracking.
    /// </summary>
    private async Task TryEmitTempScriptAsync(
        ObservedProcess process,
        SecurityEvent? processStarted,
        CancellationToken cancellationToken)
    {
        // Without a persistence emitter, temp-script detection and post-remediation watching are
        // both skipped.
        if (_persistenceEmitter is null)
        {
            return;
        }
        // The start event's `OccurredAt` is preferred over the process creation time; in the
        // unstored enrichment branch the start event is null, so the creation time is used.
        var emitted = await _persistenceEmitter.TryEmitTempScriptAsync(
            process.ProcessId,
            process.Path,
            process.CommandLine,
            process.ParentProcessId,
            process.WindowsSessionId,
            userSid: process.UserSid,
            processOccurredAt: processStarted?.OccurredAt ?? process.CreationTime,
            cancellationToken);
        // Only an emitted event with a non-blank path is put under post-remediation watch, keyed
        // by that event's id.
        if (emitted is not null && !string.IsNullOrWhiteSpace(emitted.ExecutablePath))
        {
            _postRemediationWatch?.ObserveInterestingPath(
                emitted.ExecutablePath,
                emitted.EventId);
        }
    }

    /// <summary>Adds identity metadata to an event so the record is self-describing.</summary>
    private static void ApplyIdentityMetadata(Dictionary<string, string> metadata, RemoteToolMatch? identityMatch)
    {
        // "identityLevel" is written in every case; with no match it reads "Unknown" and no other
        // identity keys are added.
        if (identityMatch is null)
        {
            metadata["identityLevel"] = IdentityLevel.Unknown.ToString();
            return;
        }

        var identity = identityMatch.Identity;
        metadata["identityLevel"] = identity.IdentityLevel.ToString();
        // The "0.###" format keeps up to three decimals and drops trailing zeros: 0.83333 becomes
        // "0.833", and 1.0 becomes "1".
        metadata["identityConfidence"] = identity.Confidence.ToString("0.###");
        metadata["identityVersion"] = IdentityEnrichmentVersion;
        if (identity.CorroborationSignals.Count > 0)
        {
            metadata["corroboration"] = string.Join(',', identity.CorroborationSignals);
        }
        if (identity.ProcessAge is { } age)
        {
            // Durations are written as fractional hours, e.g. 90 minutes becomes "1.5".
            metadata["processAgeHours"] = age.TotalHours.ToString("0.###");
        }
        if (identity.InstallAge is { } installAge)
        {
            metadata["installAgeHours"] = installAge.TotalHours.ToString("0.###");
        }
        if (identity.IsRecentlyIntroduced)
        {
            metadata["recentlyIntroduced"] = "true";
        }
        if (identity.SessionEvidenceHint)
        {
            metadata["sessionEvidenceHint"] = "true";
        }
    }
}
