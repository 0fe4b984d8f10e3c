namespace Guardian.Core.Approval;

/// <summary>The gate's verdict on one detected remote connection.</summary>
/// <param name="Address">Connection remote address.</param>
/// <param name="SessionKey">
/// What one verdict admits. See <see cref="ConnectionApprovalPolicy.SessionKey"/>.
/// </param>
/// <param name="FailureCount">
/// How many failed checks have landed on this session, up to
/// <see cref="ConnectionApprovalPolicy.FailuresBeforeBlock"/>.
/// </param>
/// <param name="NewlyBlocked">True on the observation that crosses the failure threshold.</param>
/// <param name="PendingUntil">When the pending verdict runs out, if any.</param>
/// <param name="ToolId">Remote tool that owns the session, when known.</param>
public sealed record ConnectionGateResult(
    ConnectionGateDecision Decision,
    string? Address,
    string? SessionKey,
    int FailureCount,
    bool NewlyBlocked,
    DateTimeOffset? PendingUntil,
    string? ToolId
);

/// <summary>A live approval admitting one client address.</summary>
public sealed record ConnectionApprovalGrant(string Address, DateTimeOffset ApprovedAt);

/// <summary>
/// One client address that was blocked after repeated failed checks, retained so a
/// reconnect from the same address can be recognized.
/// </summary>
public sealed record BlockedAddressRecord(string Address, int Failures, DateTimeOffset BlockedAt);
