using Guardian.Core.Models;

namespace Guardian.Core.Browser;

/// <summary>
/// Guard outcome for one network host or explicit URL evaluation.
///
/// <para><see cref="MatchMethod"/> records how the hostname was classified, so the decision can
/// explain why the scareware or finance flags were set. <c>default-general</c> is the default
/// for hosts that no more specific classification matched.</para>
/// </summary>
public sealed record BrowserGuardDecision(
    BrowserCategory Category,
    string DomainHost,
    bool IsScareware,
    bool IsFinancial,
    bool ShouldSoftBlock,
    double Confidence,
    string MatchMethod = "default-general",
    bool IsFullscreen = false);
