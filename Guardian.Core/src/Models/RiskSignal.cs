/*
 * Immutable, timestamped risk observation that may expire.
 */
using System;
using System.Collections.Generic;

namespace Guardian.Core.Models;

public sealed record RiskSignal(
    SignalType Type,
    DateTimeOffset Timestamp,
    string Source,
    double Confidence,
    IReadOnlyDictionary<string, string>? Metadata = null,
    DateTimeOffset? ExpiresAt = null)
{
    /// <summary>
    /// A signal with no expiry is always active; at exactly ExpiresAt the signal already counts as
    /// inactive.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => ExpiresAt is null || ExpiresAt > now;
}
