using System.Text.Json;
using Guardian.Core.Abstractions;
using Guardian.Core.Licensing;
using Guardian.Core.Models;

namespace Guardian.Cloud.Licensing;

/// <summary>
/// File-backed lease cache (license/lease.json). Only a lease that verifies against the trusted
/// keys and is bound to this install is returned or stored; nothing here can make one.
/// </summary>
public sealed class FileLicenseClient : ILicenseClient
{
    private readonly CloudStorageRoot _root;
    private readonly string? _installId;
    private string? _deviceId;
    private string? _accountId;

    public FileLicenseClient(CloudStorageRoot root, string? machineName = null, Func<DateTimeOffset>? utcNow = null, string? installId = null)
    {
        _root = root;
        _deviceId = machineName;
        _installId = installId;
        _root.EnsureDirectories();
    }

    /// <summary>The device and account ids a lease must carry (blank ids are not checked).</summary>
    public void SetExpectedBind(string? deviceId, string? accountId)
    {
        _deviceId = deviceId;
        _accountId = accountId;
    }

    public Task<LicenseLease?> GetCachedLeaseAsync(CancellationToken cancellationToken) =>
        ReadTrustedAsync(_root.LicenseLeasePath, cancellationToken);

    /// <summary>Promotes a trusted lease from cloud/inbox/lease.json, then returns the cached one.</summary>
    public async Task<LicenseLease?> RefreshAsync(CancellationToken cancellationToken)
    {
        var pending = await ReadTrustedAsync(_root.PendingLeasePath, cancellationToken).ConfigureAwait(false);
        if (pending is not null)
        {
            await PersistAsync(pending, cancellationToken).ConfigureAwait(false);
            File.Delete(_root.PendingLeasePath);
        }
        return await GetCachedLeaseAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task PersistAsync(LicenseLease lease, CancellationToken cancellationToken)
    {
        if (!IsTrusted(lease))
            throw new InvalidOperationException("The lease failed its signature or install binding check.");
        return CloudJson.WriteAtomicAsync(_root.LicenseLeasePath, lease, cancellationToken);
    }

    private async Task<LicenseLease?> ReadTrustedAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var lease = await CloudJson.TryReadAsync<LicenseLease>(path, cancellationToken).ConfigureAwait(false);
            return IsTrusted(lease) ? lease : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private bool IsTrusted(LicenseLease? lease) => lease is { AccountId: not null, DeviceId: not null, PlanName: not null }
        && LicenseLeaseCrypto.TryVerify(lease)
        && LicenseLeaseCrypto.MatchesDevice(lease, _deviceId ?? "", _installId ?? "", _accountId);
}
