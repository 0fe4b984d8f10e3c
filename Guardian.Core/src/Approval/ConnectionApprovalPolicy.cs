using Guardian.Core.Models;

namespace Guardian.Core.Approval;

/// <summary>
/// Remote-Tool Threat Approval: the decision core of the Guardian Connection Gate.
///
/// A remote session implies another person is about to get control of the machine. Many of
/// those sessions are social-engineering: a support scammer talking a victim into installing
/// a remote-access tool.
///
/// This class is pure predicate logic with no I/O and no clock reads, so it is deterministic
/// and unit-testable.
/// </summary>
public static class ConnectionApprovalPolicy
{
    /// <summary>How long one approval answers connection checks on the same managed session.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Failed checks one session may take before it is blocked; FailureCount stops here.
    /// </summary>
    public const int FailuresBeforeBlock = 5;

    /// <summary>
    /// The only values NormalizeApprover returns; unrecognized input becomes "other".
    /// </summary>
    public const string ModeOther = "other";
    public const string ModeSelf = "self";
    /// <summary>Approval by an on-device PIN.</summary>
    public const string ModePin = "pin";

    /// <summary>
    /// The only values NormalizeScope returns.
    /// </summary>
    public const string ScopeOnce = "once";
    public const string ScopeForever = "forever";

    /// <summary>Folds the legacy approver label <c>you</c> into <c>self</c>; everything else is <c>other</c>.</summary>
    public static string NormalizeApprover(string mode) =>
        string.Equals(mode, ModeSelf, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mode, "you", StringComparison.OrdinalIgnoreCase)
            ? ModeSelf
            : ModeOther;

    /// <summary>True for <c>pin</c> and the legacy label <c>user</c>.</summary>
    public static bool IsOnDevicePin(string mode) =>
        string.Equals(mode, ModePin, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mode, "user", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything but "forever", including null, empty or misspelled input, falls back to the
    /// narrower "once".
    /// </summary>
    public static string NormalizeScope(string scope) =>
        string.Equals(scope, ScopeForever, StringComparison.OrdinalIgnoreCase) ? ScopeForever : ScopeOnce;

    /// <summary>
    /// Trims, strips the brackets of an IPv6 literal, and rejects any address that carries
    /// no connection-specific information: loopback and the wildcard/unspecified addresses.
    /// Keying on one of these would make a verdict leak across unrelated sessions that
    /// happen to share it.
    /// </summary>
    public static string? NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        var clean = address.Trim().Trim('[', ']');
        // Checked after the brackets are gone, so "[::1]" is rejected too.
        if (clean is "0.0.0.0" or "::" or "127.0.0.1" or "::1") return null;
        // Lowercased so IPv6 literals differing only in hex case map to one key.
        return clean.ToLowerInvariant();
    }

    /// <summary>
    /// The tools identified by caller ID rather than by socket address. Their sessions ride
    /// a shared relay, so the socket peer is never an identity: keying on it would let
    /// approving a single session clear every other session behind the same relay address.
    /// Tool ids are normalized through <see cref="RemoteToolApiNames"/>.
    /// </summary>
    public static bool UsesCallerId(string toolId)
        => RemoteToolApiNames.ApiToolId(toolId) switch
        {
            // These never name a concrete remote tool, so the address is the right key.
            "rdp" or "vnc" or "unknown-remote-session" => false,

            "anydesk" or "supremo" or "logmein" or "teamviewer" or "isl-online" or
            "gotoassist" or "rustdesk" or "dameware" or "ultraviewer" or "zoho-assist" or
            "beyondtrust" or "splashtop" or "nomachine" or "chrome-remote-desktop" or
            "quick-assist" or "screenconnect" or "remoteutilities" or "atera" or "parsec"
                => true,

            // Unfamiliar tools keep the peer-address key.
            _ => false,
        };

    /// <summary>
    /// The identity one approval admits. A known caller ID is the key whenever one was
    /// reported; otherwise a caller-identified tool is keyed on its relay address, any
    /// other tool on the peer address.
    /// <para>
    /// Without an address, the observation key identifies the session, and as a last
    /// resort the tool id alone.
    /// </para>
    /// </summary>
    public static string SessionKey(string? address, string? observationKey, string toolId, string? remoteId = null)
    {
        // A reported caller ID outranks any address, so one approval admits that caller from
        // whatever address it next uses.
        var rid = RemoteToolApiNames.RemoteId(remoteId);
        if (rid is not null)
            return "caller:" + RemoteToolApiNames.ApiToolId(toolId) + "|" + rid;
        // The tool id sits in the key so two tools sharing one relay address never share a
        // verdict.
        if (UsesCallerId(toolId) && address is not null)
            return "relay:" + RemoteToolApiNames.ApiToolId(toolId) + ":" + address;
        // The address is used as given here, so callers pass the output of NormalizeAddress.
        if (address is not null) return "addr:" + address;
        if (!string.IsNullOrWhiteSpace(observationKey)) return "obs:" + observationKey.Trim();
        // Last resort: every session of this tool without another key shares one verdict.
        return "tool:" + toolId.Trim();
    }
}
