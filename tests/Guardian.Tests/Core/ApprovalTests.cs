/*
 * Specifies the connection approval gate through ConnectionApprovalBook and the static helpers of
 * ConnectionApprovalPolicy. Each test builds its own book and drives it with Evaluate, TryGrant,
 * Block and related calls at the fixed time Now. Expiry is tested by passing a later timestamp,
 * not by waiting. Sessions are keyed by address, relay or caller id depending on the tool. The
 * tests cover prompts, strikes from unanswered prompts, blocks, and the export and import of
 * state.
 */
using Guardian.Core.Approval;
using Xunit;

namespace Guardian.Tests.Core;

public sealed class ApprovalTests
{
    /// <summary>
    /// A fixed instant makes the PendingUntil and expiry comparisons exact.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private const string Peer = "203.0.113.7";

    [Fact]
    public void Gate_prompts_an_unknown_peer_then_admits_it_once_granted()
    {
        var book = new ConnectionApprovalBook();
        // The first sight of an unknown peer opens a prompt that lasts Window from now, keyed by
        // the normalized address.
        var first = book.Evaluate(Peer, "obs-1", "rdp", Now);
        Assert.Equal(ConnectionGateDecision.Pending, first.Decision);
        Assert.Equal("addr:" + Peer, first.SessionKey);
        Assert.Equal(Now + ConnectionApprovalPolicy.Window, first.PendingUntil);

        Assert.True(book.TryGrant(Peer, "once", Now));
        Assert.Equal(ConnectionGateDecision.Approved, book.Evaluate(Peer, "obs-1", "rdp", Now).Decision);

        // The block overrides the earlier grant, and a later forever grant is refused.
        book.Block(Peer, "rdp", null, Now);
        Assert.Equal(ConnectionGateDecision.Blocked, book.Evaluate(Peer, "obs-1", "rdp", Now).Decision);
        Assert.False(book.TryGrant(Peer, "forever", Now));
    }

    [Fact]
    public void Fifth_unanswered_prompt_blocks_the_address()
    {
        var book = new ConnectionApprovalBook();
        // Each round opens a prompt at Now and evaluates 31 seconds later, which counts as
        // unanswered here.
        for (var strike = 1; strike <= 5; strike++)
        {
            Assert.Equal(ConnectionGateDecision.Pending, book.Evaluate(Peer, "obs", "rdp", Now).Decision);
            var expired = book.Evaluate(Peer, "obs", "rdp", Now + TimeSpan.FromSeconds(31));
            Assert.Equal(strike, expired.FailureCount);
            // Strikes 1 to 4 time out. Strike 5 blocks, and only that strike is flagged
            // NewlyBlocked.
            Assert.Equal(strike < 5 ? ConnectionGateDecision.Timeout : ConnectionGateDecision.Blocked, expired.Decision);
            Assert.Equal(strike == 5, expired.NewlyBlocked);
            // After a timeout the same session is dropped at once rather than prompted again;
            // after the fifth strike it stays blocked.
            Assert.Equal(strike < 5 ? ConnectionGateDecision.Drop : ConnectionGateDecision.Blocked,
                book.Evaluate(Peer, "obs", "rdp", Now).Decision);
            // Releasing with an empty list clears the timed-out session so the next round prompts
            // afresh. FailureCount still rises by one each round, so strikes outlive the release.
            book.ReleaseAbsent([], Now);
        }
    }

    [Fact]
    public void Caller_id_tools_are_judged_per_caller_not_per_relay_address()
    {
        var book = new ConnectionApprovalBook();
        // The grant is stored against the caller id. The spaced id later matches the unspaced one,
        // as the session key below shows.
        Assert.True(book.TryGrant("198.51.100.1", "forever", Now, "anydesk", "123 456 789"));
        // A different relay address with the same caller id is approved.
        var other = book.Evaluate("198.51.100.2", "obs", "anydesk", Now, "123456789");
        Assert.Equal(ConnectionGateDecision.Approved, other.Decision);
        Assert.Equal("caller:anydesk|123456789", other.SessionKey);
        // The granted address with a different caller id is still prompted, so for this tool the
        // address carries no approval.
        Assert.Equal(ConnectionGateDecision.Pending, book.Evaluate("198.51.100.1", "obs", "anydesk", Now, "999").Decision);

        book.Block("198.51.100.1", "anydesk", "123456789", Now);
        // The block follows the caller id to yet another address, and a grant there is refused.
        Assert.Equal(ConnectionGateDecision.Blocked, book.Evaluate("198.51.100.3", "obs", "anydesk", Now, "123456789").Decision);
        Assert.False(book.TryGrant("198.51.100.3", "forever", Now, "anydesk", "123456789"));
    }

    [Fact]
    public void Dropped_unlinked_and_refused_sessions_never_strike()
    {
        var book = new ConnectionApprovalBook();
        // An unlinked evaluation is dropped without a prompt.
        Assert.Equal(ConnectionGateDecision.Drop, book.Evaluate(Peer, "obs", "rdp", Now, linked: false).Decision);
        book.Evaluate(Peer, "obs", "rdp", Now);
        book.DropWithoutStrike(Peer, "obs", "rdp");
        var dropped = book.Evaluate(Peer, "obs", "rdp", Now + TimeSpan.FromMinutes(5));
        // Five minutes after DropWithoutStrike the result is still Drop, and it records zero
        // failures.
        Assert.Equal((ConnectionGateDecision.Drop, 0), (dropped.Decision, dropped.FailureCount));

        Assert.True(book.TryGrant(Peer, "forever", Now));
        book.RefuseClosed(Peer, "obs", "rdp");
        Assert.Equal(ConnectionGateDecision.Drop, book.Evaluate(Peer, "obs", "rdp", Now).Decision);
        // RefuseClosed after a forever grant drops the session and leaves no forever grant in the
        // export.
        Assert.Empty(book.Export().Forever);
    }

    /// <summary>
    /// Addresses are trimmed, stripped of brackets and lowercased. Loopback, unspecified and empty
    /// inputs give null.
    /// </summary>
    [Theory]
    [InlineData(" 203.0.113.7 ", "203.0.113.7")]
    [InlineData("[FE80::1]", "fe80::1")]
    [InlineData("127.0.0.1", null)]
    [InlineData("[::1]", null)]
    [InlineData("0.0.0.0", null)]
    [InlineData("", null)]
    public void NormalizeAddress_rejects_addresses_without_identity(string raw, string? expected) =>
        Assert.Equal(expected, ConnectionApprovalPolicy.NormalizeAddress(raw));

    /// <summary>
    /// Without an address the key uses the observation id, then the tool alone. A relay tool keys
    /// by tool and address even when remoteId looks like an address. In a caller key the tool name
    /// is rewritten, as the last row shows.
    /// </summary>
    [Theory]
    [InlineData(null, "obs-9", "rdp", null, "obs:obs-9")]
    [InlineData(null, null, "rdp", null, "tool:rdp")]
    [InlineData("1.2.3.4", null, "teamviewer", null, "relay:teamviewer:1.2.3.4")]
    [InlineData("1.2.3.4", null, "teamviewer", "tcp=1.2.3.4", "relay:teamviewer:1.2.3.4")]
    [InlineData("1.2.3.4", null, "QuickAssist", "42", "caller:quick-assist|42")]
    public void SessionKey_prefers_caller_then_relay_then_address(string? address, string? obs, string tool, string? remoteId, string expected) =>
        Assert.Equal(expected, ConnectionApprovalPolicy.SessionKey(address, obs, tool, remoteId));

    /// <summary>
    /// Every value other than you becomes other, including pin and user.
    /// </summary>
    [Theory]
    [InlineData("pin", "other")]
    [InlineData("user", "other")]
    [InlineData("you", "self")]
    [InlineData("anything", "other")]
    public void SetMode_ignores_retired_pin_modes(string mode, string expected)
    {
        var book = new ConnectionApprovalBook();
        book.SetMode(mode);
        Assert.Equal(expected, book.Mode);
    }

    [Fact]
    public void Import_keeps_blocks_but_drops_grants_from_legacy_state()
    {
        var book = new ConnectionApprovalBook();
        book.TryGrant("198.51.100.9", "forever", Now);
        book.Block(Peer, "rdp", null, Now);
        var state = book.Export();

        var restored = new ConnectionApprovalBook();
        // State from the current schema imports with a false result, and both the grant and the
        // block survive.
        Assert.False(restored.Import(state));
        Assert.Equal(ConnectionGateDecision.Approved, restored.Evaluate("198.51.100.9", "o", "rdp", Now).Decision);
        Assert.Equal(ConnectionGateDecision.Blocked, restored.Evaluate(Peer, "o", "rdp", Now).Decision);

        // Marking the same state as schema 1 makes Import return true. The forever grant is
        // dropped, so the peer is prompted again, but the block remains.
        state.SchemaVersion = 1;
        var legacy = new ConnectionApprovalBook();
        Assert.True(legacy.Import(state));
        Assert.Equal(ConnectionGateDecision.Pending, legacy.Evaluate("198.51.100.9", "o", "rdp", Now).Decision);
        Assert.Equal(ConnectionGateDecision.Blocked, legacy.Evaluate(Peer, "o", "rdp", Now).Decision);
    }
}
