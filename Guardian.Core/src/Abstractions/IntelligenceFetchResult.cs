/*
 * Carries a fetched bundle plus optional verified text, signed envelope and next-check delay in
 * seconds.
 */
using Guardian.Core.Intelligence;

namespace Guardian.Core.Abstractions;

public sealed record IntelligenceFetchResult(
    IntelligenceBundle Bundle,
    string? VerifiedSourceText = null,
    IntelligenceSignedEnvelope? Envelope = null,
    int? NextCheckSeconds = null);
