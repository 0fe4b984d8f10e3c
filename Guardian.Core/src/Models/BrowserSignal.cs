/*
 * Immutable browser observation: category, time, source, confidence, and optional host and window
 * key.
 */
namespace Guardian.Core.Models;

public sealed record BrowserSignal(
    BrowserCategory Category,
    DateTimeOffset Timestamp,
    string Source,
    double Confidence,
    string? DomainHost = null,
    string? WindowKey = null);
