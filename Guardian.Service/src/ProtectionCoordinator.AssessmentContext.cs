using Guardian.Core.Approval;
using Guardian.Core.Models;

namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    private readonly partial record struct FinancialWindowHold;

    /// <summary>
    /// Value equality compares all four strings, so equal asks match as duplicates.
    /// </summary>
    private readonly record struct PendingConnectionAsk(string Address, string ToolId, string SessionKey, string RemoteId);

    /// <summary>The evidence, time, grants and gates one assessment pass shares.</summary>
    private sealed class AssessmentContext
    {
        public IReadOnlyList<RemoteSessionEvidence> evidence = [];
        public DateTimeOffset now;
        public IReadOnlyList<TrustedSessionIdentity> grants = [];
        public string? toolId;
        public Dictionary<int, ConnectionGateResult> gateByIndex = new();

        /// <summary>A key whose gate is not approved and that no trust grant covers.</summary>
        public bool IsKeyUntrusted(string sessionKey) =>
            !gateByIndex.Values.Any(g => g.Decision == ConnectionGateDecision.Approved
                && string.Equals(g.SessionKey, sessionKey, StringComparison.OrdinalIgnoreCase))
            && !SessionKeyIsToolTrusted(sessionKey, evidence, toolId, grants, now, gateByIndex);
    }

    /// <summary>
    /// Hands a held, unanswered connection to the broker, which asks the account holder through the
    /// cloud. A session that could not be held is reported as unstopped instead.
    /// </summary>
    private void TrackPendingAsk(ConnectionGateResult gate, bool stopped, IReadOnlyDictionary<string, PendingConnectionAsk>? asks)
    {
        if (stopped && _quasarex is not null && asks is not null && asks.TryGetValue(gate.SessionKey, out var ask))
            _quasarex.TrackPending(ask.Address, ask.ToolId, ask.SessionKey, ask.RemoteId);
    }
}
