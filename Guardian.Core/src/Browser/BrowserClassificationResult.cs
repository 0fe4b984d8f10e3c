using Guardian.Core.Models;

namespace Guardian.Core.Browser;

/// <summary>
/// Outcome of browser domain/title classification.
/// </summary>
public sealed record BrowserClassificationResult(
    BrowserCategory Category,
    double Confidence,
    string MatchMethod,
    string? DomainHost = null,
    string? Url = null,
    string? Title = null);
