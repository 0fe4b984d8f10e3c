/*
 * Immutable records for an incident decision: flat decision and evidence records tied together by
 * DecisionId, and a snapshot pairing decision fields with beats and evidence lists.
 */
using System;
using System.Collections.Generic;

namespace Guardian.Core.Story;

/// <summary>
/// Each beat names its supporting event through EvidenceEventId.
/// </summary>
public sealed record StoryBeat(
    string Kind,
    DateTimeOffset OccurredAt,
    Guid EvidenceEventId);

public sealed record IncidentStorySnapshot(
    Guid IncidentId,
    Guid DecisionId,
    DateTimeOffset DecidedAt,
    string RiskLevel,
    string ReasonCode,
    StoryOutcome Outcome,
    string CorrelationVersion,
    IReadOnlyList<StoryBeat> Beats,
    IReadOnlyList<StoryEvidence> Evidence);

/// <summary>
/// Outcome is a plain string here, unlike the snapshot's StoryOutcome.
/// </summary>
public sealed record IncidentDecisionRecord(
    Guid DecisionId,
    Guid IncidentId,
    DateTimeOffset DecidedAt,
    string RiskLevel,
    string ReasonCode,
    string Outcome,
    string CorrelationVersion);

/// <summary>
/// Links one decision to one event, with EvidenceRole as a label.
/// </summary>
public sealed record IncidentEvidenceRecord(
    Guid DecisionId,
    Guid EventId,
    string EvidenceRole);
