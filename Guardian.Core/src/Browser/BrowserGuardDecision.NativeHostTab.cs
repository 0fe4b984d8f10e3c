using Guardian.Core.Models;

namespace Guardian.Core.Browser;

/// <summary>
/// NativeHost policy decision for a tab.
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
