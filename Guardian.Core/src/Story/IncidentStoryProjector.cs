using Guardian.Core.Events;
using Guardian.Core.Models;

namespace Guardian.Core.Story;

/// <summary>
/// Pure read-time story projection: decision snapshot rows + materialized
/// <see cref="SecurityEvent"/> payloads → linear beats.
/// </summary>
public static class IncidentStoryProjector
{
    /// <summary>
    /// Builds a story snapshot. Every <paramref name="evidenceRows"/> entry should
    /// have a corresponding event in <paramref name="evidenceEvents"/>; missing
    /// events are skipped rather than throwing (read-time resilience).
    /// </summary>
    public static IncidentStorySnapshot ProjectStory(
        IncidentDecisionRecord decision,
        IReadOnlyList<IncidentEvidenceRecord> evidenceRows,
        IReadOnlyList<SecurityEvent> evidenceEvents) =>
        Project(decision, evidenceRows, evidenceEvents);

    /// <summary>
    /// Builds a story snapshot from persisted snapshot rows plus materialized events.
    /// </summary>
    public static IncidentStorySnapshot Project(
        IncidentDecisionRecord decision,
        IReadOnlyList<IncidentEvidenceRecord> evidenceRows,
        IReadOnlyList<SecurityEvent> evidenceEvents)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(evidenceRows);
        ArgumentNullException.ThrowIfNull(evidenceEvents);

        // Only events named by snapshot rows are used. Extra materialized events are ignored.
        var allowedIds = evidenceRows.Select(r => r.EventId).ToHashSet();
        // Duplicate event IDs keep the first event in input order.
        var eventsById = evidenceEvents
            .Where(e => allowedIds.Contains(e.EventId))
            .GroupBy(e => e.EventId)
            .ToDictionary(g => g.Key, g => g.First());

        var storyEvidence = new List<StoryEvidence>(evidenceRows.Count);
        var beats = new List<StoryBeat>();

        // Rows go in EventId order, so evidence order does not depend on input order. Beats are
        // re-sorted by time below, but storyEvidence keeps this order.
        foreach (var row in evidenceRows.OrderBy(r => r.EventId))
        {
            // A row without a materialized event adds neither evidence nor a beat.
            if (!eventsById.TryGetValue(row.EventId, out var ev))
            {
                continue;
            }

            storyEvidence.Add(new StoryEvidence(
                ev.EventId,
                ev.EventType,
                ev.OccurredAt,
                ev.Source,
                ev.Confidence,
                ev.ExecutablePath,
                ev.FileHash));

            var beatKind = MapEventTypeToBeatKind(ev.EventType);
            if (beatKind is not null)
            {
                beats.Add(new StoryBeat(beatKind, ev.OccurredAt, ev.EventId));
            }
        }

        // Outcomes that map to DetectOnly produce no Guardian beat.
        var outcome = MapStoryOutcome(decision.Outcome);
        var interventionKind = MapInterventionBeatKind(outcome);
        if (interventionKind is not null)
        {
            // The intervention beat must point at a real evidence event. If no row has a
            // materialized event, the outcome is still reported but gets no beat.
            var primaryEventId = SelectPrimaryEvidenceEventId(evidenceRows, eventsById);
            if (primaryEventId is { } interventionEventId)
            {
                // Stamped with the decision time, not the evidence time, so the beat sorts where
                // the decision was made.
                beats.Add(new StoryBeat(interventionKind, decision.DecidedAt, interventionEventId));
            }
        }

        // List.Sort is not stable. Beats with equal timestamps may come out in any relative order.
        beats.Sort(static (a, b) => a.OccurredAt.CompareTo(b.OccurredAt));

        return new IncidentStorySnapshot(
            decision.IncidentId,
            decision.DecisionId,
            decision.DecidedAt,
            decision.RiskLevel,
            decision.ReasonCode,
            outcome,
            decision.CorrelationVersion,
            beats,
            storyEvidence);
    }

    /// <summary>
    /// Pure mapping from catalog <see cref="SecurityEventTypes"/> to a narrative
    /// <see cref="StoryBeatKinds"/> value. Returns null for event types that are
    /// evidence-only and have no beat.
    /// </summary>
    public static string? MapEventTypeToBeatKind(string eventType) =>
        eventType switch
        {
            SecurityEventTypes.RemoteToolInstalled or SecurityEventTypes.RemoteToolFirstSeen => StoryBeatKinds.RemoteSoftwareInstalled,
            SecurityEventTypes.RemoteSessionSuspected => StoryBeatKinds.RemoteSessionSuspected,
            SecurityEventTypes.RemoteSessionConfirmed or SecurityEventTypes.RemoteSessionStarted => StoryBeatKinds.RemoteSessionConfirmed,
            SecurityEventTypes.ExecutableCreated => StoryBeatKinds.SuspiciousDownloadCreated,
            SecurityEventTypes.UnsignedExecutableLaunched or SecurityEventTypes.ExecutableLaunched or SecurityEventTypes.TempScriptExecuted => StoryBeatKinds.UnknownProgramExecuted,
            SecurityEventTypes.ElevatedProcessStarted or SecurityEventTypes.MsiExecuted => StoryBeatKinds.InstallerElevated,
            SecurityEventTypes.ScheduledTaskCreated or SecurityEventTypes.PersistenceCreated or SecurityEventTypes.ServiceCreated => StoryBeatKinds.PersistenceCreated,
            SecurityEventTypes.FinancialCategoryObserved => StoryBeatKinds.FinancialSiteOpened,
            _ => null
        };

    /// <summary>
    /// Coarse shim: maps free-form decision outcome text to a story outcome.
    /// Used when callers only have the outcome string.
    /// </summary>
    public static StoryOutcome MapStoryOutcome(string outcomeText) =>
        Enum.TryParse<InterventionOutcome>(outcomeText, ignoreCase: true, out var parsed)
            ? MapStoryOutcome(parsed)
            : StoryOutcome.DetectOnly;

    /// <summary>
    /// Maps the <see cref="InterventionOutcome"/> to the narrative <see cref="StoryOutcome"/>.
    /// </summary>
    public static StoryOutcome MapStoryOutcome(InterventionOutcome outcome) =>
        outcome switch
        {
            InterventionOutcome.Succeeded => StoryOutcome.Interrupted,
            InterventionOutcome.PartiallySucceeded => StoryOutcome.Partial,
            InterventionOutcome.Failed => StoryOutcome.Failed,
            _ => StoryOutcome.DetectOnly
        };

    /// <summary>
    /// DetectOnly, and any unmapped value, give null, meaning no Guardian beat.
    /// </summary>
    public static string? MapInterventionBeatKind(StoryOutcome outcome) =>
        outcome switch
        {
            StoryOutcome.Interrupted => StoryBeatKinds.GuardianInterrupted,
            StoryOutcome.Partial => StoryBeatKinds.GuardianInterventionPartial,
            StoryOutcome.Failed => StoryBeatKinds.GuardianInterventionFailed,
            _ => null
        };

    /// <summary>
    /// Resolves which evidence event carries the decision's outcome observation.
    /// Prefers remote-session evidence, then any event that has a narrative beat,
    /// then the first snapshot row with a materialized event.
    /// </summary>
    private static Guid? SelectPrimaryEvidenceEventId(
        IReadOnlyList<IncidentEvidenceRecord> evidenceRows,
        IReadOnlyDictionary<Guid, SecurityEvent> eventsById)
    {
        // Walks rows in their given order, not EventId order, so "first" follows the snapshot row
        // order. Rows without an event are passed over.
        SecurityEvent? Pick(Func<SecurityEvent, bool> pred) =>
            evidenceRows
                .Select(r => eventsById.TryGetValue(r.EventId, out var e) ? e : null)
                .FirstOrDefault(e => e is not null && pred(e));

        var remote = Pick(e => SecurityEventTypes.IsRemoteSessionEvidence(e.EventType));
        if (remote is not null)
        {
            return remote.EventId;
        }

        // Uses the same mapping as the beats above, so this picks an event that also has its own
        // beat.
        var narrative = Pick(e => MapEventTypeToBeatKind(e.EventType) is not null);
        if (narrative is not null)
        {
            return narrative.EventId;
        }

        // Last resort is any row with a materialized event. Null only when no row has one.
        foreach (var row in evidenceRows)
        {
            if (eventsById.ContainsKey(row.EventId))
            {
                return row.EventId;
            }
        }

        return null;
    }
}

/// <summary>
/// Short entry point that forwards to <see cref="IncidentStoryProjector.Project"/>.
/// </summary>
public static class StoryProjector
{
    public static IncidentStorySnapshot Project(
        IncidentDecisionRecord decision,
        IReadOnlyList<IncidentEvidenceRecord> evidenceRows,
        IReadOnlyList<SecurityEvent> evidenceEvents) =>
        IncidentStoryProjector.Project(decision, evidenceRows, evidenceEvents);
}
