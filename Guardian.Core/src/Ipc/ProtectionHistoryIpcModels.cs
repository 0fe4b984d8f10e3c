/*
 * Records for requesting protection history and returning its items with an update timestamp.
 */
using System;
using System.Collections.Generic;

namespace Guardian.Core.Ipc;

/// <summary>
/// Limit defaults to 20 when the caller omits it.
/// </summary>
public sealed record ProtectionHistoryRequestPayload(int Limit = 20);

public sealed record ProtectionHistoryIpcItem(
    Guid IncidentId,
    Guid DecisionId,
    DateTimeOffset DecidedAt,
    string WhenLabel,
    string Headline,
    string Detail,
    string OutcomeLabel,
    string Outcome);

public sealed record ProtectionHistoryListPayload(
    DateTimeOffset UpdatedAt,
    IReadOnlyList<ProtectionHistoryIpcItem> Items);
