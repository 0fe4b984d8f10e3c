/*
 * Defines what the service needs from the account-linked broker: read-only link, account and
 * protection state, a pending-connection lookup keyed by address, and fire-and-forget reports of
 * session, update, uninstall and escalation events. SetProtectionEnabled reports a result, and
 * RefuseConnectionAsync reports one asynchronously.
 */
using Guardian.Core.Presentation;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Account link, protection state and remote-session reporting used by the service.
/// </summary>
public interface IQuasarexApprovalBroker
{
    /// <summary>True once the device is linked to an account.</summary>
    bool IsLinked { get; }

    string? AccountName { get; }

    string? AccountPhone { get; }

    bool ProtectionEnabled { get; }

    bool AllowsNewCloudRequests { get; }

    bool ServerProtectionPaused { get; }

    bool HasLiveAllowedSession { get; }

    void TrackPending(string address, string toolId, string sessionKey, string? remoteId = null);

    string? TryGetRequestId(string address);

    Task<bool> RefuseConnectionAsync(string requestId, string address, CancellationToken cancellationToken = default);

    void ReportSessionStopped(string address, string toolId, string? remoteId = null);

    void ReportHelpRequested();

    void ReportActiveRemoteAddresses(IReadOnlyCollection<string> addresses);

    bool SetProtectionEnabled(bool enabled);

    void ReportUninstalling();

    void ReportAppUpdated(string version);

    void ReportAgentMissing(int sessionId);

    void ReportInstallerTransferred(string address, string toolId, string remoteId, string fileName);

    void ReportPrivilegeEscalation(string address, string toolId, string remoteId);

    /// <summary>
    /// The members from here on have default bodies that return false or null, or do nothing, so an
    /// implementation compiles without them.
    /// </summary>
    public bool RemovedFromAccount => false;

    public void NoteLiveSessions(IReadOnlyCollection<string> flightKeys)
    {
    }

    public TermsChangeNotice? PendingTermsNotice => null;

    public bool DismissTermsNotice(string version) => false;

    public void ReportTrustedHelperGrant(string toolId, string callerId, DateTimeOffset expiresAt)
    {
    }
}
