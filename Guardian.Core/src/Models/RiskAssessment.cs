/*
 * Immutable result pairing a risk level with its actions, the signals that contributed to it, a
 * reason code and a readable summary.
 */
using System.Collections.Generic;

namespace Guardian.Core.Models;

public sealed record RiskAssessment(
    RiskLevel Level,
    IReadOnlyList<RiskAction> Actions,
    IReadOnlyList<RiskSignal> ContributingSignals,
    string ReasonCode,
    string HumanSummary);
