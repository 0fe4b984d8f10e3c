/*
 * Specifies license lease evaluation: time phases, clock-floor checks, signature verification,
 * device binding, per-phase feature gates, display resolution and status wording, and the on-disk
 * time watermark. Every lease comes from Lease, issued at a fixed instant and ending at day 30,
 * with grace until day 37. Each phase row is therefore a day offset from Issued. Signing uses
 * newly generated keys, so only untrusted-key outcomes are checked.
 */
using System.Security.Cryptography;
using Guardian.Core.Licensing;
using Guardian.Core.Models;
using Xunit;

namespace Guardian.Tests.Core;

public sealed class LicensingTests
{
    private static readonly DateTimeOffset Issued = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The signature is left empty, and the install id defaults to inst-1 so binding rows can
    /// override it.
    /// </summary>
    private static LicenseLease Lease(string? installId = "inst-1") =>
        new("acct-1", "dev-1", Issued, Issued.AddDays(30), Issued.AddDays(37), "Family", 3, "", installId);

    /// <summary>
    /// Day 30, the end instant itself, already counts as grace, and day 37 counts as expired. A
    /// notBefore floor two days past now makes even day 1 expired.
    /// </summary>
    [Theory]
    [InlineData(1, 0, LicenseLeasePhase.Valid)]
    [InlineData(30, 0, LicenseLeasePhase.InGrace)]
    [InlineData(36, 0, LicenseLeasePhase.InGrace)]
    [InlineData(37, 0, LicenseLeasePhase.Expired)]
    [InlineData(1, 2, LicenseLeasePhase.Expired)]
    public void Evaluate_classifies_lease_by_time_and_clock_floor(int day, int floorDaysAhead, LicenseLeasePhase expected)
    {
        var now = Issued.AddDays(day);
        // A zero offset means that no floor is passed.
        DateTimeOffset? notBefore = floorDaysAhead == 0 ? null : now.AddDays(floorDaysAhead);
        Assert.Equal(expected, LicenseLeaseEvaluator.Evaluate(Lease(), now, notBefore));
    }

    [Fact]
    public void Clock_floor_allows_five_minutes_of_drift()
    {
        var now = Issued.AddDays(1);
        // A floor 4 minutes ahead is tolerated and one 6 minutes ahead is not.
        Assert.Equal(LicenseLeasePhase.Valid, LicenseLeaseEvaluator.Evaluate(Lease(), now, now.AddMinutes(4)));
        Assert.Equal(LicenseLeasePhase.Expired, LicenseLeaseEvaluator.Evaluate(Lease(), now, now.AddMinutes(6)));
        Assert.Equal(LicenseLeasePhase.Missing, LicenseLeaseEvaluator.Evaluate(null, now));
    }

    [Fact]
    public void EvaluateVerified_rejects_a_lease_signed_with_an_untrusted_key()
    {
        using var rsa = RSA.Create(2048);
        var signed = LicenseLeaseCrypto.SignLease(Lease(), rsa.ExportPkcs8PrivateKeyPem());

        Assert.False(LicenseLeaseCrypto.TryVerify(signed));
        // The untrusted signature gives Invalid even though the device, install and account all
        // match.
        Assert.Equal(LicenseLeasePhase.Invalid,
            LicenseLeaseEvaluator.EvaluateVerified(signed, Issued.AddDays(1), "dev-1", "inst-1", "acct-1"));
        // A null lease is Missing, not Invalid.
        Assert.Equal(LicenseLeasePhase.Missing, LicenseLeaseEvaluator.EvaluateVerified(null, Issued));
    }

    /// <summary>
    /// An empty value, text that is not base64, and base64 that decodes to only three bytes are all
    /// Invalid.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not base64!")]
    [InlineData("AAAA")]
    public void EvaluateVerified_rejects_missing_or_malformed_signatures(string signature) =>
        Assert.Equal(LicenseLeasePhase.Invalid,
            LicenseLeaseEvaluator.EvaluateVerified(Lease() with { Signature = signature }, Issued.AddDays(1), "dev-1", "inst-1"));

    [Fact]
    public void Signature_payload_ignores_offset_and_subseconds()
    {
        // The +2h offset names the same instant, and 999 ms changes it only below one second. The
        // payload must be identical, so it is written in UTC at whole seconds.
        var shifted = Lease() with { IssuedAt = Issued.ToOffset(TimeSpan.FromHours(2)).AddMilliseconds(999) };
        Assert.Equal(LicenseLeaseCrypto.CanonicalPayload(Lease()), LicenseLeaseCrypto.CanonicalPayload(shifted));
        // The payload starts with the v1 tag, then the pipe-separated account, device and install
        // ids and the issued time.
        Assert.StartsWith("v1|acct-1|dev-1|inst-1|2025-03-01T12:00:00Z|", LicenseLeaseCrypto.CanonicalPayload(Lease()));
    }

    /// <summary>
    /// Install ids compare exactly, including case, and an empty device name is accepted. A null
    /// account skips the account check. A null or empty install id fails, and so does one
    /// containing a space even when both sides agree.
    /// </summary>
    [Theory]
    [InlineData("inst-1", "dev-1", "inst-1", "acct-1", true)]
    [InlineData("inst-1", "", "inst-1", null, true)]
    [InlineData("inst-1", "dev-1", "INST-1", null, false)]
    [InlineData("inst-1", "dev-2", "inst-1", null, false)]
    [InlineData("inst-1", "dev-1", "inst-1", "acct-2", false)]
    [InlineData("inst-1", "dev-1", "", null, false)]
    [InlineData(null, "dev-1", "inst-1", null, false)]
    [InlineData("inst 1", "dev-1", "inst 1", null, false)]
    public void MatchesDevice_binds_install_device_and_account(string? leaseInstall, string device, string install, string? account, bool expected) =>
        Assert.Equal(expected, LicenseLeaseCrypto.MatchesDevice(Lease(leaseInstall), device, install, account));

    /// <summary>
    /// Only Valid and InGrace may enable protection. Invalid alone may neither stay armed nor
    /// create connection requests. Every phase except Valid is cloud-limited.
    /// </summary>
    [Theory]
    [InlineData(LicenseLeasePhase.Valid, false, true, true, true)]
    [InlineData(LicenseLeasePhase.InGrace, true, true, true, true)]
    [InlineData(LicenseLeasePhase.Expired, true, false, true, true)]
    [InlineData(LicenseLeasePhase.Invalid, true, false, false, false)]
    [InlineData(LicenseLeasePhase.Missing, true, false, false, true)]
    public void Phase_gates(LicenseLeasePhase phase, bool limited, bool enable, bool keepArmed, bool request)
    {
        Assert.Equal(limited, LicenseLeaseEvaluator.IsCloudFeatureLimited(phase));
        Assert.Equal(enable, LicenseLeaseEvaluator.MayEnableProtection(phase));
        Assert.Equal(keepArmed, LicenseLeaseEvaluator.MayKeepProtectionArmed(phase));
        Assert.Equal(request, LicenseLeaseEvaluator.MayCreateConnectionRequest(phase));
    }

    /// <summary>
    /// Grace and Invalid both show as LicenseGrace over Protected, and Valid restores Protected.
    /// ServiceOffline and PipeError stay as they are whatever the phase.
    /// </summary>
    [Theory]
    [InlineData(ProtectionDisplayState.Protected, LicenseLeasePhase.InGrace, ProtectionDisplayState.LicenseGrace)]
    [InlineData(ProtectionDisplayState.Protected, LicenseLeasePhase.Invalid, ProtectionDisplayState.LicenseGrace)]
    [InlineData(ProtectionDisplayState.LicenseGrace, LicenseLeasePhase.Valid, ProtectionDisplayState.Protected)]
    [InlineData(ProtectionDisplayState.ServiceOffline, LicenseLeasePhase.Expired, ProtectionDisplayState.ServiceOffline)]
    [InlineData(ProtectionDisplayState.PipeError, LicenseLeasePhase.InGrace, ProtectionDisplayState.PipeError)]
    public void ResolveDisplay_never_hides_hard_faults(ProtectionDisplayState current, LicenseLeasePhase phase, ProtectionDisplayState expected) =>
        Assert.Equal(expected, LicenseLeaseEvaluator.ResolveDisplay(current, phase));

    [Fact]
    public void Status_wording_applies_only_when_protection_may_not_start()
    {
        // Expired with trial_ended gets the plan prompt. InGrace, or any other status, gets the
        // generic phase wording, and an unknown status has no lease message.
        Assert.Equal("Choose a plan to keep this PC protected.",
            LicenseLeaseEvaluator.SoftDegradeStatusMessage(LicenseLeasePhase.Expired, "trial_ended"));
        Assert.StartsWith("License grace period", LicenseLeaseEvaluator.SoftDegradeStatusMessage(LicenseLeasePhase.InGrace, "trial_ended"));
        Assert.StartsWith("License expired", LicenseLeaseEvaluator.SoftDegradeStatusMessage(LicenseLeasePhase.Expired, "other"));
        Assert.Null(LicenseLeaseEvaluator.MessageForLeaseStatus("other"));
    }

    [Fact]
    public void Time_watermark_only_rises_and_survives_a_damaged_primary()
    {
        var dir = Directory.CreateTempSubdirectory("guardian-wm-").FullName;
        try
        {
            var path = Path.Combine(dir, "license-time-watermark.txt");
            var mark = new LicenseTimeWatermark(path);
            Assert.Null(mark.Value);
            mark.Observe(Issued);
            // An earlier observation after a later one leaves the value at Issued.
            mark.Observe(Issued.AddDays(-1));
            // 90000 seconds is 25 hours. The reload reports 86399 seconds, one second under a day,
            // so the stored skew is capped there.
            mark.SetClockSkew(TimeSpan.FromSeconds(90000));
            // Even with the primary file overwritten, the reload recovers both values, so the
            // watermark does not depend on this file alone.
            File.WriteAllText(path, "garbage");

            var reloaded = new LicenseTimeWatermark(path);
            Assert.Equal(Issued, reloaded.Value);
            Assert.Equal(TimeSpan.FromSeconds(86399), reloaded.ClockSkew);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
