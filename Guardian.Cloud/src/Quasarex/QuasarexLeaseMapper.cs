using Guardian.Core.Models;

namespace Guardian.Cloud.Quasarex;

/// <summary>
/// Maps a server lease field for field. It checks nothing else: the caller verifies the signature
/// and the install binding.
/// </summary>
public static class QuasarexLeaseMapper
{
    public static LicenseLease? TryMap(QuasarexLease? lease) =>
        lease is null
        || string.IsNullOrWhiteSpace(lease.AccountId) || string.IsNullOrWhiteSpace(lease.DeviceId)
        || string.IsNullOrWhiteSpace(lease.InstallId) || string.IsNullOrWhiteSpace(lease.PlanName)
        || string.IsNullOrWhiteSpace(lease.Signature)
            ? null
            : new LicenseLease(lease.AccountId, lease.DeviceId, lease.IssuedAt, lease.ExpiresAt,
                lease.GraceExpiresAt, lease.PlanName, lease.DeviceLimit, lease.Signature, lease.InstallId);
}
