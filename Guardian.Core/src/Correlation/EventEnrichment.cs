/*
 * Attaches context to one event id; every other field defaults to unknown, false or null.
 */
using Guardian.Core.Models;

namespace Guardian.Core.Correlation;

public sealed partial record EventEnrichment(
    Guid EventId,
    TrustGrantKind? TrustKind = null,
    IdentityLevel IdentityLevel = IdentityLevel.Unknown,
    bool IsRecentlyIntroduced = false,
    string? ToolId = null)
{
    /// <summary>
    /// True only when TrustKind equals TrustedSupportSession; a null kind gives false.
    /// </summary>
    public bool IsTrustedSupportSession => TrustKind == TrustGrantKind.TrustedSupportSession;
}
