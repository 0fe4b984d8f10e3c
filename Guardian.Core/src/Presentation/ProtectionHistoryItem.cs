using System;
using Guardian.Core.Story;

namespace Guardian.Core.Presentation;

/// <summary>
/// One row in the protection history list. Primary copy is shell-safe;
/// richer translation still lives in <see cref="CustomerStoryMapper"/>.
/// </summary>
public sealed record ProtectionHistoryItem(
    Guid IncidentId,
    Guid DecisionId,
    DateTimeOffset DecidedAt,
    string WhenLabel,
    string Headline,
    string Detail,
    string OutcomeLabel,
    StoryOutcome Outcome);
