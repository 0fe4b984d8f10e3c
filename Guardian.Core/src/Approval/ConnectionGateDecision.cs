namespace Guardian.Core.Approval
{
    /// <summary>Result of gating an outbound connection attempt.</summary>
    public enum ConnectionGateDecision
    {
        /// <summary>No remote address available - never gated.</summary>
        NoAddress = 0,

        /// <summary>Address is on the approved list; connection allowed.</summary>
        Approved = 1,

        /// <summary>Unlisted; awaiting a response to an approval request.</summary>
        Pending = 2,

        /// <summary>Unlisted and dropped without a new approval request.</summary>
        Drop = 3,

        /// <summary>Address is listed as blocked.</summary>
        Blocked = 4,

        /// <summary>An approval prompt ran out without an answer; not (yet) blocked.</summary>
        Timeout = 5
    }
}
