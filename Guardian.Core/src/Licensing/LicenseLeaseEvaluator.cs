using Guardian.Core.Models;

namespace Guardian.Core.Licensing;

/// <summary>Soft-fail vs hard-stop decisions for license lease phases.</summary>
public static class LicenseLeaseEvaluator
{
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Classifies by time only, with no signature or binding check; EvaluateVerified adds those.
    /// </summary>
    public static LicenseLeasePhase Evaluate(
        LicenseLease? lease,
        DateTimeOffset utcNow,
        DateTimeOffset? notBeforeUtc = null)
    {
        if (lease is null)
        {
            return LicenseLeasePhase.Missing;
        }

        // Clock hardening: a clock set far behind the not-before time is
        // treated as expired.
        if (notBeforeUtc is { } notBefore && utcNow + ClockRollbackTolerance < notBefore.ToUniversalTime())
        {
            return LicenseLeasePhase.Expired;
        }

        // Bounds are exclusive: at exactly ExpiresAt the lease is InGrace, and at GraceExpiresAt
        // it is Expired. If GraceExpiresAt is not after ExpiresAt, grace never occurs.
        if (utcNow < lease.ExpiresAt)
        {
            return LicenseLeasePhase.Valid;
        }
        if (utcNow < lease.GraceExpiresAt)
        {
            return LicenseLeasePhase.InGrace;
        }
        return LicenseLeasePhase.Expired;
    }

    /// <summary>
    /// Verify signature + device/install binding + expiry. Invalid → <see cref="LicenseLeasePhase.Invalid"/>.
    /// </summary>
    public static LicenseLeasePhase EvaluateVerified(
        LicenseLease? lease,
        DateTimeOffset utcNow,
        string? expectedDeviceId = null,
        string? expectedInstallId = null,
        string? expectedAccountId = null,
        DateTimeOffset? notBeforeUtc = null)
    {
        if (lease is null)
        {
            return LicenseLeasePhase.Missing;
        }
        // Any failure from here on yields Invalid, never Missing, so the phase and the messages
        // tell tampering apart from an absent lease.
        if (!LicenseLeaseCrypto.TryVerify(lease))
        {
            return LicenseLeasePhase.Invalid;
        }
        // Null expectations become empty, and an empty install id always fails MatchesDevice.
        // Callers must pass the install id or every lease is Invalid.
        if (!LicenseLeaseCrypto.MatchesDevice(lease, expectedDeviceId ?? "", expectedInstallId ?? "", expectedAccountId))
        {
            return LicenseLeasePhase.Invalid;
        }
        return Evaluate(lease, utcNow, notBeforeUtc);
    }

    /// <summary>True when tier-3 cloud-assisted features must be gated (not core tier-1/2 protection).</summary>
    public static bool IsCloudFeatureLimited(LicenseLeasePhase phase) =>
        phase != LicenseLeasePhase.Valid;

    /// <summary>
    /// True when the display should switch to LicenseGrace with a soft status message.
    /// </summary>
    public static bool ShouldSoftDegradeDisplay(LicenseLeasePhase phase) =>
        phase is LicenseLeasePhase.InGrace
            or LicenseLeasePhase.Expired
            or LicenseLeasePhase.Invalid;

    /// <summary>Whether Protection Start may succeed when this phase is the only information (offline grace applies).</summary>
    public static bool MayEnableProtection(LicenseLeasePhase phase) =>
        phase is LicenseLeasePhase.Valid or LicenseLeasePhase.InGrace;

    /// <summary>
    /// While armed, keep protection on through grace and expiry; block only when Invalid
    /// (tampered/wrong device) or Missing (no entitlement ever shown).
    /// </summary>
    public static bool MayKeepProtectionArmed(LicenseLeasePhase phase) =>
        phase is LicenseLeasePhase.Valid or LicenseLeasePhase.InGrace or LicenseLeasePhase.Expired;

    /// <summary>True when the engine may create new approval requests while armed (never when Invalid).</summary>
    public static bool MayCreateConnectionRequest(LicenseLeasePhase phase) =>
        phase is not LicenseLeasePhase.Invalid;

    /// <summary>
    /// Apply lease phase to display enum. Hard protection errors must not map to license soft grace.
    /// </summary>
    public static ProtectionDisplayState ResolveDisplay(
        ProtectionDisplayState current,
        LicenseLeasePhase phase)
    {
        // Hard faults are checked first so a lease phase never hides a service, filter, runtime or
        // pipe error behind LicenseGrace.
        if (current is ProtectionDisplayState.FilterError
            or ProtectionDisplayState.ServiceOffline
            or ProtectionDisplayState.RuntimeError
            or ProtectionDisplayState.PipeError)
        {
            return current;
        }
        if (ShouldSoftDegradeDisplay(phase))
        {
            return ProtectionDisplayState.LicenseGrace;
        }
        // Reached only for Valid or Missing. Only a LicenseGrace display is lifted back to
        // Protected; other states keep their value.
        if (current == ProtectionDisplayState.LicenseGrace)
        {
            return ProtectionDisplayState.Protected;
        }
        return current;
    }

    public static string SoftDegradeStatusMessage(LicenseLeasePhase phase, string? leaseStatus = null)
    {
        // Wire-status wording applies only when protection may not start (Expired, Invalid,
        // Missing). Unknown statuses fall through to the phase text.
        if (!string.IsNullOrWhiteSpace(leaseStatus) && !MayEnableProtection(phase))
        {
            var explicitMessage = MessageForLeaseStatus(leaseStatus);
            if (explicitMessage is not null)
            {
                return explicitMessage;
            }
        }
        // Valid, with no explicit message, reaches the default text.
        return phase switch
        {
            LicenseLeasePhase.InGrace => "License grace period — core protection continues; renew to stay covered.",
            LicenseLeasePhase.Expired => "License expired — core protection stays on for safety; renew to restore full features.",
            LicenseLeasePhase.Invalid => "License could not be verified. Link this PC again from your Guardian account.",
            LicenseLeasePhase.Missing => "This PC is not licensed yet — link it with a code from quasarex.example/account.",
            _ => "No dangerous activity detected"
        };
    }

    /// <summary>
    /// Render a lease's wire <c>status</c> string as a user-facing message.
    /// <c>unavailable</c> means a license could not be issued right now — never the generic Invalid wording.
    /// Returns null for statuses with no distinct wording.
    /// </summary>
    public static string? MessageForLeaseStatus(string? leaseStatus) =>
        (leaseStatus ?? "").Trim().ToLowerInvariant() switch
        {
            "trial_ended" or "plan_ended" => "Choose a plan to keep this PC protected.",
            "install_mismatch" => "Link this PC again from your Guardian account.",
            "lease_signature" => "License could not be verified. Link this PC again from your Guardian account.",
            "clock" => "This PC's clock is set too far back, so the license time could not be checked.",
            "install_id_required" => "This PC needs to link again before it can be licensed.",
            "over_limit" => "This account has no free PC slots — remove a PC or choose a larger plan.",
            "unavailable" => "A license could not be issued right now. Guardian will keep using the last valid lease if you have one.",
            _ => null
        };
}
