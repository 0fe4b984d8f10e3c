using Guardian.Core.Models;

namespace Guardian.Core.Browser;

/// <summary>
/// Outcome of browser domain/title classification (PRD §8.1, §10.2).
/// </summary>
public sealed record BrowserClassificationResult(
    BrowserCategory Category,
    double Confidence,
    string MatchMethod,
    string? DomainHost = null,
    string? Url = null,
    string? Title = null);
