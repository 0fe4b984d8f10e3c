/*
 * Derives behavioural chains from security events: Build keeps the events inside a time window,
 * then four emitters add typed links between them, and DeriveFeatures reads the events and links
 * back as boolean chain features. Each emitter gets the same local TryAdd callback. That callback
 * shares a key set across the emitters, so a (from, to, relation) triple is stored at most once
 * across the existing links and all new ones. Remote-session, persistence and feature checks lean
 * on the strict same-session-and-user test. Setup activity is screened through the OwnInstallTrust
 * checks, and ordinary activity through OrdinaryPlatformActivity.
 */
using Guardian.Core.Events;

namespace Guardian.Core.Correlation;

/// <summary>
/// Pure behavioral chain derivation. Given events + existing links,
/// emits new EventLinks and derived features. No I/O.
///
/// Remote links use strict same Windows session / same user context, then
/// ProcessId, ParentProcessId, SensorCorrelationKey or parent tool edges.
/// Ordinary platform activity and verified own setup activity are ignored
/// when deriving features.
/// </summary>
public sealed class CorrelationChainBuilder
{
    /// <summary>
    /// Stamped on every link this builder creates; DeriveFeatures uses it to tell its own
    /// ExecutedFile and PersistenceFor links apart from links that came from elsewhere.
    /// </summary>
    public const string LinkSource = "correlation-chain-builder";
    public const string CorrelationVersion = "p5-chain-v1";

    /// <summary>
    /// Default lookback used when Build gets no window argument; set once in the constructor.
    /// </summary>
    private readonly TimeSpan _defaultWindow;
    private readonly OwnInstallLocations _locations;

    public CorrelationChainBuilder(TimeSpan? correlationWindow = null, OwnInstallLocations? locations = null)
    {
        // A null window falls back to 15 minutes, and null locations fall back to
        // OwnInstallLocations.CreateDefault().
        _defaultWindow = correlationWindow ?? TimeSpan.FromMinutes(15);
        _locations = locations ?? OwnInstallLocations.CreateDefault();
    }

    /// <summary>
    /// Matched against the executable's file name only, case-insensitively, so the directory never
    /// matters; for example D:\x\PowerShell.EXE counts.
    /// </summary>
    private static readonly HashSet<string> SuspiciousScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "node.exe", "cmd.exe"
    };

    /// <summary>
    /// Also matched by file name only; used by IsInstallerHost for the installer feature.
    /// </summary>
    private static readonly HashSet<string> InstallerHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "msiexec.exe", "setup.exe", "install.exe"
    };

    /// <summary>
    /// Returns only the links created in this call as the first list, the existing links followed
    /// by those new links as the second, and the features computed over both lists.
    /// </summary>
    public CorrelationResult Build(
        IReadOnlyList<SecurityEvent> events,
        IReadOnlyList<EventLink> existingLinks,
        IReadOnlyDictionary<Guid, EventEnrichment>? enrichments = null,
        DateTimeOffset? now = null,
        TimeSpan? window = null,
        bool liveRemoteSessionActive = false,
        bool ownUpdateActive = false)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(existingLinks);
        enrichments ??= new Dictionary<Guid, EventEnrichment>();
        var w = window ?? _defaultWindow;
        // The reference time is the explicit now, otherwise the latest event time, otherwise the
        // current UTC time when there are no events. It also becomes the CreatedAt stamp of every
        // new link.
        var at = now ?? (events.Count == 0 ? DateTimeOffset.UtcNow : events.Max(e => e.OccurredAt));
        var windowStart = at - w;
        // Keeps events from at minus the window up to one minute past at, sorted by time. For
        // example, at 10:00 with the 15-minute default keeps events from 09:45 to 10:01. Later
        // helpers that take the first matching event rely on this order.
        var scoped = events
            .Where(e => e.OccurredAt >= windowStart && e.OccurredAt <= at.AddMinutes(1))
            .OrderBy(e => e.OccurredAt)
            .ToList();

        // Seeded with the existing links so that none of the emitters re-creates a link the caller
        // already has.
        var existingKeys = new HashSet<(Guid, Guid, string)>(
            existingLinks.Select(l => (l.FromEventId, l.ToEventId, l.RelationType)));
        var newLinks = new List<EventLink>();

        // Shared sink for all emitters. It drops self-links, links touching Guid.Empty, and any
        // triple already present, then records the new key so later emitters cannot add the same
        // triple again.
        void TryAdd(Guid from, Guid to, string relation, double confidence)
        {
            if (from == to || from == Guid.Empty || to == Guid.Empty)
                return;
            var key = (from, to, relation);
            if (existingKeys.Contains(key))
                return;
            if (newLinks.Any(l => l.FromEventId == from && l.ToEventId == to && l.RelationType == relation))
                return;
            newLinks.Add(new EventLink(
                Guid.NewGuid(),
                from,
                to,
                relation,
                confidence,
                at,
                LinkSource,
                CorrelationVersion));
            existingKeys.Add(key);
        }

        // Runs before feature derivation because DeriveFeatures inspects the combined link list
        // for remote-session, causal, executed-file and persistence relations.
        EmitSameWindowsSessionLinks(scoped, TryAdd);
        EmitRemoteSessionLinks(scoped, enrichments, TryAdd);
        EmitExecutedFileLinks(scoped, TryAdd);
        EmitPersistenceLinks(scoped, TryAdd);

        // Existing links come first, so features can fire on links from earlier runs even when
        // this window produced none.
        var allLinks = existingLinks.Concat(newLinks).ToList();
        var features = DeriveFeatures(scoped, allLinks, enrichments, liveRemoteSessionActive, _locations, ownUpdateActive);
        return new CorrelationResult(newLinks, allLinks, features);
    }

    /// <summary>
    /// Link consecutive events of the same user within the same Windows session.
    /// </summary>
    private static void EmitSameWindowsSessionLinks(
        IReadOnlyList<SecurityEvent> events,
        Action<Guid, Guid, string, double> tryAdd)
    {
        // Events without a Windows session id never take part in these links.
        var byWinSession = events
            .Where(e => e.WindowsSessionId.HasValue)
            .GroupBy(e => e.WindowsSessionId!.Value);

        foreach (var group in byWinSession)
        {
            var groupEvents = group.OrderBy(e => e.OccurredAt).ToList();
            // Only neighbouring events are linked, so a user change breaks the chain. For events
            // A(user1), B(user2), C(user1), neither A to B nor B to C passes the user test, and A
            // is never compared with C.
            for (var i = 0; i < groupEvents.Count - 1; i++)
            {
                var a = groupEvents[i];
                var b = groupEvents[i + 1];
                if (SameUserOrUnknown(a, b))
                    tryAdd(a.EventId, b.EventId, "SameWindowsSession", 0.6);
            }
        }
    }

    private static void EmitRemoteSessionLinks(
        IReadOnlyList<SecurityEvent> events,
        IReadOnlyDictionary<Guid, EventEnrichment> enrichments,
        Action<Guid, Guid, string, double> tryAdd)
    {
        // Anchors are events whose type counts as remote-session evidence.
        var anchors = events
            .Where(e => SecurityEventTypes.IsRemoteSessionEvidence(e.EventType))
            .ToList();

        // No remote-session evidence yet: fall back to recently introduced remote tool processes as anchors.
        if (anchors.Count == 0)
        {
            // Fallback anchors must carry a tool id, a session id and a user SID, so that the
            // strict context check below can succeed for them.
            anchors = events.Where(e =>
                e.EventType == SecurityEventTypes.ProcessStarted &&
                !string.IsNullOrWhiteSpace(e.ToolId) &&
                e.WindowsSessionId.HasValue &&
                !string.IsNullOrWhiteSpace(e.UserSid) &&
                IsRecentlyIntroduced(e, enrichments)).ToList();
        }

        // Compares each anchor with every scoped event, which costs anchors times events.
        foreach (var anchor in anchors)
        {
            foreach (var other in events)
            {
                if (other.EventId == anchor.EventId)
                    continue;
                // Only events at or after the anchor are linked, so links always point forward in
                // time from the anchor.
                if (other.OccurredAt < anchor.OccurredAt)
                    continue;
                if (!SameSessionContextStrict(anchor, other))
                    continue;

                // Besides the strict context, SameRemoteSession needs a tool-less payload plus a
                // process, parent, correlation-key or parent-tool match. CausallyAssociated needs
                // only the context and a newly introduced artifact, so one pair can get both
                // links.
                if (IsPayloadExecution(other) && IsAssociatedWithSession(anchor, other, events))
                    tryAdd(anchor.EventId, other.EventId, "SameRemoteSession", 0.85);

                if (IsNewlyIntroducedArtifact(other))
                    tryAdd(anchor.EventId, other.EventId, "CausallyAssociated", 0.8);
            }
        }
    }

    private static void EmitExecutedFileLinks(
        IReadOnlyList<SecurityEvent> events,
        Action<Guid, Guid, string, double> tryAdd)
    {
        // Artifacts are created or launched executables, plus created .msi, .msix or .exe files.
        // Any artifact without a path is dropped, because matching needs the path.
        var artifacts = events.Where(e =>
            e.EventType is SecurityEventTypes.ExecutableCreated or SecurityEventTypes.ExecutableLaunched ||
            LooksLikeCreatedInstaller(e)).Where(e => !string.IsNullOrWhiteSpace(e.ExecutablePath)).ToList();

        foreach (var artifact in artifacts)
        {
            var path = artifact.ExecutablePath!;
            var fileName = Path.GetFileName(path);
            foreach (var exec in events)
            {
                if (exec.EventId == artifact.EventId)
                    continue;
                if (exec.OccurredAt < artifact.OccurredAt)
                    continue;

                // Three independent ways to tie a later execution to the artifact. First, the same
                // path after slash normalisation. Second, a command line containing the full path
                // or the bare file name; this is a substring test, so for C:\Temp\tool.exe the
                // command line "cmd /c tool.exe" matches. Third, a "package" metadata value equal
                // to the file name.
                var pathMatch = PathsEqual(exec.ExecutablePath, path);
                var commandLineMatch = !string.IsNullOrWhiteSpace(exec.CommandLine) &&
                    (exec.CommandLine.Contains(path, StringComparison.OrdinalIgnoreCase) ||
                     (!string.IsNullOrWhiteSpace(fileName) &&
                      exec.CommandLine.Contains(fileName, StringComparison.OrdinalIgnoreCase)));
                var packageMatch = exec.Metadata is not null &&
                    exec.Metadata.TryGetValue("package", out var pkg) &&
                    !string.IsNullOrWhiteSpace(fileName) &&
                    string.Equals(pkg, fileName, StringComparison.OrdinalIgnoreCase);

                // The pattern binds before the &&, so the event must be one of the listed
                // execution types and also match in at least one of the three ways.
                if (exec.EventType is SecurityEventTypes.ProcessStarted or SecurityEventTypes.ExecutableLaunched or
                        SecurityEventTypes.UnsignedExecutableLaunched or SecurityEventTypes.MsiExecuted or
                        SecurityEventTypes.ElevatedProcessStarted or SecurityEventTypes.TempScriptExecuted &&
                    (pathMatch || commandLineMatch || packageMatch))
                {
                    tryAdd(artifact.EventId, exec.EventId, "ExecutedFile", 0.9);
                }
            }
        }
    }

    private static void EmitPersistenceLinks(
        IReadOnlyList<SecurityEvent> events,
        Action<Guid, Guid, string, double> tryAdd)
    {
        // Persistence anchors do not need recent introduction here, unlike the fallback anchors
        // used for remote-session links.
        var persistence = events.Where(IsPersistenceEvent).ToList();
        var anchors = events
            .Where(e => SecurityEventTypes.IsRemoteSessionEvidence(e.EventType) ||
                (e.EventType == SecurityEventTypes.ProcessStarted &&
                 !string.IsNullOrWhiteSpace(e.ToolId) &&
                 e.WindowsSessionId.HasValue &&
                 !string.IsNullOrWhiteSpace(e.UserSid)))
            .ToList();
        foreach (var p in persistence)
        {
            // Picks the latest anchor at or before the persistence event in the same strict
            // context. Because events arrive time-sorted and the sort is stable, ties keep the
            // earliest-listed anchor.
            var anchor = anchors
                .Where(s => s.OccurredAt <= p.OccurredAt && SameSessionContextStrict(s, p))
                .OrderByDescending(s => s.OccurredAt)
                .FirstOrDefault();
            if (anchor is not null)
                tryAdd(anchor.EventId, p.EventId, "PersistenceFor", 0.85);
        }
    }

    private static BehavioralChainFeatures DeriveFeatures(
        IReadOnlyList<SecurityEvent> events,
        IReadOnlyList<EventLink> links,
        IReadOnlyDictionary<Guid, EventEnrichment> enrichments,
        bool liveRemoteSessionActive = false,
        OwnInstallLocations? locations = null,
        bool ownUpdateActive = false)
    {
        // Collects the ids of events that set a feature. Any() stops at the first match, so most
        // features contribute only the first qualifying event, not all of them.
        var related = new HashSet<Guid>();

        // When liveRemoteSessionActive is true the || short-circuits, the lambda never runs, and
        // no remote-evidence events are added to related.
        var remoteObserved = liveRemoteSessionActive || events.Any(e =>
        {
            if (!SecurityEventTypes.IsRemoteSessionEvidence(e.EventType))
                return false;
            // Remote evidence counts if it is recently introduced, flagged in metadata, or one of
            // the suspected, confirmed or started session types.
            var recent = IsRecentlyIntroduced(e, enrichments) ||
                e.EventType is SecurityEventTypes.RemoteSessionSuspected or
                    SecurityEventTypes.RemoteSessionConfirmed or
                    SecurityEventTypes.RemoteSessionStarted ||
                MetadataTrue(e, "recentlyIntroduced");
            if (recent)
                related.Add(e.EventId);
            return recent;
        });

        // Fills in the defaults when a caller passes no locations; Build always passes the
        // builder's own locations.
        locations ??= OwnInstallLocations.CreateDefault();

        // Ordinary platform activity and verified setup are screened out before the artifact or
        // payload test.
        var suspiciousArtifactOrPayload = events.Any(e =>
        {
            if (OrdinaryPlatformActivity.IsOrdinary(e.ExecutablePath, e.CommandLine, e.Signer))
                return false;
            if (IsVerifiedSetupEvent(e, events, locations, ownUpdateActive))
                return false;
            if (!IsNewlyIntroducedArtifact(e) && !IsPayloadExecution(e))
                return false;
            // For payload executions that are not the session anchor, require non-recognized tool context.
            if (!string.IsNullOrWhiteSpace(e.ToolId) &&
                e.EventType is SecurityEventTypes.ProcessStarted or SecurityEventTypes.RemoteSessionStarted or
                    SecurityEventTypes.RemoteSessionProcessObserved or SecurityEventTypes.RemoteSessionSuspected or
                    SecurityEventTypes.RemoteSessionConfirmed or SecurityEventTypes.RemoteToolFirstSeen or
                    SecurityEventTypes.RemoteToolInstalled)
                return false;
            related.Add(e.EventId);
            return true;
        });

        // ExecutedFile and PersistenceFor links count only when this builder created them.
        // SameRemoteSession and CausallyAssociated links count from any source.
        var payloadLinkedInSession = links.Any(l =>
            l.RelationType is "SameRemoteSession" or "CausallyAssociated" or "ExecutedFile" or "PersistenceFor" &&
            (l.Source == LinkSource || l.RelationType is "SameRemoteSession" or "CausallyAssociated"));

        if (payloadLinkedInSession)
        {
            // Unlike the Any() checks, this adds both endpoints of every qualifying link,
            // including links from other sources.
            foreach (var link in links.Where(l => l.RelationType is "SameRemoteSession" or "CausallyAssociated" or "ExecutedFile" or "PersistenceFor"))
            {
                related.Add(link.FromEventId);
                related.Add(link.ToEventId);
            }
        }

        // Elevation is any ElevatedProcessStarted event, a High or System integrity level, an
        // "elevated" metadata flag, or any non-blank "elevation" metadata value.
        var elevationObserved = events.Any(e =>
        {
            if (OrdinaryPlatformActivity.IsOrdinary(e.ExecutablePath, e.CommandLine, e.Signer))
                return false;
            if (IsVerifiedSetupEvent(e, events, locations, ownUpdateActive))
                return false;
            if (e.EventType == SecurityEventTypes.ElevatedProcessStarted ||
                string.Equals(e.IntegrityLevel, "High", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.IntegrityLevel, "System", StringComparison.OrdinalIgnoreCase) ||
                MetadataTrue(e, "elevated") ||
                (e.Metadata is not null && e.Metadata.TryGetValue("elevation", out var el) &&
                 !string.IsNullOrWhiteSpace(el)))
            {
                related.Add(e.EventId);
                return true;
            }

            return false;
        });

        // No ordinary-activity screen here, so platform binaries running from Temp, Downloads,
        // AppData or cache folders can set this feature.
        var tempDownload = events.Any(e =>
        {
            if (IsVerifiedSetupEvent(e, events, locations, ownUpdateActive))
                return false;
            // The command line is searched too, so a trusted host launching a file from Downloads
            // also counts.
            if (IsTempOrDownloadsPath(e.ExecutablePath) || IsTempOrDownloadsPath(e.CommandLine))
            {
                related.Add(e.EventId);
                return true;
            }

            return false;
        });

        var scriptObserved = events.Any(e =>
        {
            if (OrdinaryPlatformActivity.IsOrdinary(e.ExecutablePath, e.CommandLine, e.Signer))
                return false;
            if (IsVerifiedSetupEvent(e, events, locations, ownUpdateActive))
                return false;
            if (e.EventType == SecurityEventTypes.TempScriptExecuted || IsSuspiciousScriptHost(e))
            {
                related.Add(e.EventId);
                return true;
            }

            return false;
        });

        // No screening at all: any persistence, scheduled-task or service creation in the window
        // counts, including setup activity.
        var persistenceObserved = events.Any(e =>
        {
            if (IsPersistenceEvent(e))
            {
                related.Add(e.EventId);
                return true;
            }

            return false;
        });

        // Tool-attributed events are excluded, and the signer test only applies to payloads and
        // newly introduced artifacts.
        var unknownSigner = events.Any(e =>
        {
            if (IsVerifiedSetupEvent(e, events, locations, ownUpdateActive))
                return false;
            if (!IsPayloadExecution(e) && !IsNewlyIntroducedArtifact(e))
                return false;
            if (!string.IsNullOrWhiteSpace(e.ToolId))
                return false;
            if (HasUnknownOrPoorSigner(e))
            {
                related.Add(e.EventId);
                return true;
            }

            return false;
        });

        string? installerFile = null;
        // An installer-like event counts only if it has no tool id, runs from a temp or download
        // location, or carries "package" metadata.
        var installerObserved = events.Any(e =>
        {
            if (OrdinaryPlatformActivity.IsOrdinary(e.ExecutablePath, e.CommandLine, e.Signer))
                return false;
            if (IsVerifiedSetupEvent(e, events, locations, ownUpdateActive))
                return false;
            if ((e.EventType == SecurityEventTypes.MsiExecuted || LooksLikeCreatedInstaller(e) || IsInstallerHost(e)) &&
                (string.IsNullOrWhiteSpace(e.ToolId) || IsTempOrDownloadsPath(e.ExecutablePath) ||
                 IsTempOrDownloadsPath(e.CommandLine) || (e.Metadata is not null && e.Metadata.ContainsKey("package"))))
            {
                related.Add(e.EventId);
                // Set from the first matching event only, since Any() stops there; it may stay
                // null if the trust helper returns null.
                installerFile ??= OwnInstallTrust.UnexpectedInstallerFileName(e);
                return true;
            }

            return false;
        });

        // During a live remote session, observed payload, elevation, installer, persistence or
        // script behaviour is treated as session-linked even without links. Temp downloads and
        // unknown signers alone do not trigger this.
        if (liveRemoteSessionActive &&
            (suspiciousArtifactOrPayload || elevationObserved || installerObserved || persistenceObserved || scriptObserved) &&
            !payloadLinkedInSession)
        {
            payloadLinkedInSession = true;
        }

        return new BehavioralChainFeatures(
            remoteObserved,
            suspiciousArtifactOrPayload,
            payloadLinkedInSession,
            elevationObserved,
            tempDownload,
            scriptObserved,
            persistenceObserved,
            unknownSigner,
            installerObserved,
            related.ToList(),
            installerFile);
    }

    /// <summary>
    /// The process-id, parent-id and sensor-key matches succeed without the session context test.
    /// Only the parent-tool path below requires the strict same session and user.
    /// </summary>
    private static bool IsAssociatedWithSession(SecurityEvent session, SecurityEvent other, IReadOnlyList<SecurityEvent> events)
    {
        if (session.ProcessId is { } pid && other.ProcessId == pid)
            return true;
        if (session.ProcessId is { } pid2 && other.ParentProcessId == pid2)
            return true;
        if (!string.IsNullOrWhiteSpace(session.SensorCorrelationKey) &&
            string.Equals(session.SensorCorrelationKey, other.SensorCorrelationKey, StringComparison.Ordinal))
            return true;
        if (!SameSessionContextStrict(session, other))
            return false;
        if (other.ParentProcessId is { } parentPid)
        {
            // Takes the first event with the parent's process id, which in the time-sorted input
            // is the earliest one.
            var parent = events.FirstOrDefault(e => e.ProcessId == parentPid);
            // The parent must be the anchor's own process or share the anchor's tool id, compared
            // case-insensitively. A blank parent tool id never matches.
            if (parent is not null && parent.EventId != other.EventId &&
                (parent.ProcessId == session.ProcessId ||
                 (!string.IsNullOrWhiteSpace(parent.ToolId) && string.Equals(parent.ToolId, session.ToolId, StringComparison.OrdinalIgnoreCase))))
                return true;
        }

        return false;
    }

    private static bool SameSessionContext(SecurityEvent a, SecurityEvent b) =>
        SameWindowsSessionOrUnknown(a, b) && SameUserOrUnknown(a, b);

    /// <summary>
    /// Both session ids and both user SIDs must be present and equal; a missing value fails. The
    /// OrUnknown helpers below instead treat a missing value as a match.
    /// </summary>
    private static bool SameSessionContextStrict(SecurityEvent a, SecurityEvent b) =>
        a.WindowsSessionId is { } wa && b.WindowsSessionId is { } wb && wa == wb &&
        !string.IsNullOrWhiteSpace(a.UserSid) && !string.IsNullOrWhiteSpace(b.UserSid) &&
        string.Equals(a.UserSid, b.UserSid, StringComparison.OrdinalIgnoreCase);

    private static bool SameWindowsSessionOrUnknown(SecurityEvent a, SecurityEvent b)
    {
        if (a.WindowsSessionId is null || b.WindowsSessionId is null)
            return true;
        return a.WindowsSessionId == b.WindowsSessionId;
    }

    private static bool SameUserOrUnknown(SecurityEvent a, SecurityEvent b)
    {
        if (string.IsNullOrWhiteSpace(a.UserSid) || string.IsNullOrWhiteSpace(b.UserSid))
            return true;
        return string.Equals(a.UserSid, b.UserSid, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRecentlyIntroduced(SecurityEvent e, IReadOnlyDictionary<Guid, EventEnrichment> enrichments)
    {
        // An enrichment flag takes precedence, and the "recentlyIntroduced" metadata flag is the
        // fallback when no enrichment exists or its flag is false.
        if (enrichments.TryGetValue(e.EventId, out var en) && en.IsRecentlyIntroduced)
            return true;
        return MetadataTrue(e, "recentlyIntroduced");
    }

    private static bool IsNewlyIntroducedArtifact(SecurityEvent e)
    {
        if (e.EventType is SecurityEventTypes.ExecutableCreated or SecurityEventTypes.ExecutableLaunched or
            SecurityEventTypes.UnsignedExecutableLaunched or SecurityEventTypes.MsiExecuted or
            SecurityEventTypes.TempScriptExecuted)
            return true;
        if (LooksLikeCreatedInstaller(e))
            return true;
        // A plain process start counts as new only when no tool owns it and it runs from a temp or
        // download location or has an unknown or poor signer.
        return e.EventType == SecurityEventTypes.ProcessStarted &&
               string.IsNullOrWhiteSpace(e.ToolId) &&
               (IsTempOrDownloadsPath(e.ExecutablePath) || HasUnknownOrPoorSigner(e));
    }

    /// <summary>
    /// Tool-attributed processes are never payloads, whatever their type.
    /// </summary>
    private static bool IsPayloadExecution(SecurityEvent e) =>
        (e.EventType is SecurityEventTypes.ProcessStarted or SecurityEventTypes.ExecutableLaunched or
            SecurityEventTypes.UnsignedExecutableLaunched or SecurityEventTypes.MsiExecuted or
            SecurityEventTypes.ElevatedProcessStarted or SecurityEventTypes.TempScriptExecuted) &&
        string.IsNullOrWhiteSpace(e.ToolId);

    /// <summary>
    /// Updater-managed install/repair/removal is expected setup lifecycle. Verified setup triggers,
    /// Windows helpers and updater service control always qualify. Installer service workers, their
    /// embedding servers and conhost of setup msiexec qualify only while an own update is active or a
    /// verified own update is among the events.
    /// </summary>
    private static bool IsVerifiedSetupEvent(
        SecurityEvent e,
        IReadOnlyList<SecurityEvent> events,
        OwnInstallLocations locations,
        bool ownUpdateActive)
    {
        if (IsVerifiedSetupTrigger(e, locations) ||
            OwnInstallTrust.IsWindowsHelper(e, events, locations) ||
            OwnInstallTrust.IsUpdaterServiceControl(e, locations))
            return true;

        // Installer workers, their embedding servers and conhost are only excused while an own
        // update is running or another event in the window is a verified own update.
        if (!(ownUpdateActive || HasVerifiedOwnUpdate(e, events, locations)))
            return false;

        return OwnInstallTrust.IsInstallerServiceProcess(e, locations) ||
               OwnInstallTrust.IsEmbeddingServerOfInstallerService(e, events, locations) ||
               OwnInstallTrust.IsConhostOfSetupMsiexec(e, events, locations);
    }

    private static bool HasVerifiedOwnUpdate(SecurityEvent candidate, IReadOnlyList<SecurityEvent> events, OwnInstallLocations locations)
    {
        // Skips the candidate itself, so an event never vouches for itself. This scan runs once
        // per call, and the feature checks call it for many events.
        foreach (var other in events)
        {
            if (other.EventId == candidate.EventId)
                continue;
            if (OwnInstallTrust.IsVerifiedOwnUpdate(other, locations))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Tries the binary location first, then trusted package events, then updater msiexec
    /// invocations; any one is enough.
    /// </summary>
    private static bool IsVerifiedSetupTrigger(SecurityEvent e, OwnInstallLocations locations)
    {
        if (OwnInstallTrust.IsVerifiedOwnBinary(e.ExecutablePath, locations))
            return true;
        if (OwnInstallTrust.IsTrustedPackageEvent(e.EventType, e.ExecutablePath, e.CommandLine, e.Metadata, locations))
            return true;
        return OwnInstallTrust.IsUpdaterMsiexec(e.ExecutablePath, e.CommandLine, e.Metadata, locations);
    }

    private static bool IsPersistenceEvent(SecurityEvent e) =>
        e.EventType is SecurityEventTypes.PersistenceCreated or SecurityEventTypes.ScheduledTaskCreated or
            SecurityEventTypes.ServiceCreated;

    private static bool LooksLikeCreatedInstaller(SecurityEvent e)
    {
        if (e.EventType != SecurityEventTypes.ExecutableCreated)
            return false;
        // Only the extension is checked, so every created .exe qualifies, not just setup programs.
        var path = e.ExecutablePath ?? string.Empty;
        return path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".msix", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsInstallerHost(SecurityEvent e)
    {
        var name = FileName(e.ExecutablePath);
        return name is not null && InstallerHosts.Contains(name);
    }

    private static bool IsSuspiciousScriptHost(SecurityEvent e)
    {
        var name = FileName(e.ExecutablePath);
        return name is not null && SuspiciousScriptHosts.Contains(name);
    }

    private static bool HasUnknownOrPoorSigner(SecurityEvent e)
    {
        // An Unsigned, Invalid or Unknown state is decisive. Any other state falls through to the
        // signer test, so state "Valid" with a blank Signer still returns true.
        if (e.Metadata is not null && e.Metadata.TryGetValue("signatureState", out var state))
        {
            if (string.Equals(state, "Unsigned", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "Invalid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(state, "Unknown", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return string.IsNullOrWhiteSpace(e.Signer);
    }

    private static bool IsTempOrDownloadsPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // These are case-insensitive substring tests. Several markers also match in forward-slash
        // form, but INetCache, Cache and Temporary Internet Files are checked with backslashes
        // only. Any AppData or \Cache\ folder counts, for example C:\Program
        // Files\App\Cache\x.exe.
        return path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"/Temp/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\Downloads\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"/Downloads/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("%TEMP%", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("%TMP%", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"/AppData/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\INetCache\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\Cache\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\Temporary Internet Files\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the text "true" in any letter case counts; values such as "1" or "yes" do not.
    /// </summary>
    private static bool MetadataTrue(SecurityEvent e, string key) =>
        e.Metadata is not null &&
        e.Metadata.TryGetValue(key, out var v) &&
        string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

    private static bool PathsEqual(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        // Only the separators and letter case are normalised, so relative paths, doubled slashes
        // or trailing separators make paths unequal.
        return string.Equals(a.Replace('/', '\\'), b.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
    }

    private static string? FileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // Trailing separators are removed first, so "C:/Tools/app.exe/" becomes C:\Tools\app.exe
        // and yields "app.exe". A path without a separator is returned whole.
        var normalized = path.Replace('/', '\\').TrimEnd('\\');
        var idx = normalized.LastIndexOf('\\');
        return idx < 0 ? normalized : normalized[(idx + 1)..];
    }
}
