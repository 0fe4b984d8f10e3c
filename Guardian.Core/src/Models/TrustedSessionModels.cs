/*
 * Immutable records for trusted helpers and trust grants; a grant counts as active only while it
 * is enabled and unexpired.
 */
namespace Guardian.Core.Models;

public sealed record TrustedHelper(
    TrustedHelperIdentity Identity,
    bool IsEnabled,
    DateTimeOffset CreatedAt,
    string? Notes = null);

public sealed record TrustedSessionIdentity(
    string TrustId,
    string ToolId,
    string ExecutableIdentity,
    string PartnerId,
    string DeviceFingerprint,
    string UserSid,
    DateTimeOffset ApprovedAt,
    DateTimeOffset ExpiresAt,
    string? HelperId = null,
    string? DisplayName = null,
    bool IsEnabled = true,
    TrustGrantKind GrantKind = TrustGrantKind.TrustedTool,
    string? ObservationKey = null)
{
    /// <summary>
    /// Expiry is exclusive: a grant whose ExpiresAt equals now is already inactive.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => IsEnabled && ExpiresAt > now;

    /// <summary>
    /// Only support-session grants suppress all risk; the default TrustedTool kind does not.
    /// </summary>
    public bool AllowsFullRiskSuppression => GrantKind == TrustGrantKind.TrustedSupportSession;
}
