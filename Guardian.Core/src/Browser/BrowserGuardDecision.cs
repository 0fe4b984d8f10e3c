using Guardian.Core.Models;

namespace Guardian.Core.Browser;

/// <summary>
/// NativeHost policy decision for a tab (PRD §16.3).
/// </summary>
public sealed record BrowserGuardDecision(
    BrowserCategory Category,
    string? DomainHost,
    bool ScarewareMatch,
    bool FinancialMatch,
    bool EvidenceCapture,
    double Confidence,
    string MatchMethod,
    bool IsFullscreen);
