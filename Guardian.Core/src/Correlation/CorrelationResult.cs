/*
 * Carries newly found event links, every link so far, and behavioral chain features together.
 */
using Guardian.Core.Events;

namespace Guardian.Core.Correlation;

public sealed record CorrelationResult(
    IReadOnlyList<EventLink> NewLinks,
    IReadOnlyList<EventLink> AllLinks,
    BehavioralChainFeatures Features);
