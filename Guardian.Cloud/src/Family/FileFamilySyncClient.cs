using System.Text.Json;
using Guardian.Core.Abstractions;
using Guardian.Core.Models;

namespace Guardian.Cloud.Family;

/// <summary>
/// File-backed roster (family/devices.json). A roster dropped at cloud/inbox/family-roster.json is
/// promoted on refresh. Never returns a null roster: without a file the roster is empty.
/// </summary>
public sealed class FileFamilySyncClient : IFamilySyncClient
{
    private readonly CloudStorageRoot _root;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Serializes the read-modify-write in UpsertDeviceAsync, so two upserts cannot both read the
    /// same roster and lose one device.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileFamilySyncClient(CloudStorageRoot root, string? deviceId = null, Func<DateTimeOffset>? utcNow = null)
    {
        _root = root;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _root.EnsureDirectories();
    }

    /// <summary>
    /// A missing, unloadable or incomplete file yields a fresh empty roster stamped with the
    /// current time; nothing is written until the first upsert.
    /// </summary>
    public async Task<FamilyRosterDocument?> GetRosterAsync(CancellationToken cancellationToken) =>
        await TryReadAsync(_root.FamilyRosterPath, cancellationToken).ConfigureAwait(false)
        ?? new FamilyRosterDocument("local-dev-account", _utcNow(), []);

    public async Task UpsertDeviceAsync(DeviceStatus device, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // GetRosterAsync never returns null, so the '!' only silences the nullable return
            // type.
            var roster = (await GetRosterAsync(cancellationToken).ConfigureAwait(false))!;
            // Device ids match case-insensitively. The old entry is removed and the new one
            // appended, so an updated device moves to the end of the list.
            var devices = roster.Devices
                .Where(d => !string.Equals(d.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase))
                .Append(device)
                .ToList();
            await CloudJson.WriteAtomicAsync(_root.FamilyRosterPath, roster with { UpdatedAt = _utcNow(), Devices = devices }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<FamilyRosterDocument?> RefreshFromCloudAsync(CancellationToken cancellationToken)
    {
        var pending = await TryReadAsync(_root.PendingFamilyRosterPath, cancellationToken).ConfigureAwait(false);
        if (pending is not null)
        {
            // The roster is written before the inbox file is deleted, so a failure between the two
            // leaves the inbox copy to be promoted again on the next refresh.
            await CloudJson.WriteAtomicAsync(_root.FamilyRosterPath, pending, cancellationToken).ConfigureAwait(false);
            File.Delete(_root.PendingFamilyRosterPath);
        }
        return await GetRosterAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<FamilyRosterDocument?> TryReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var roster = await CloudJson.TryReadAsync<FamilyRosterDocument>(path, cancellationToken).ConfigureAwait(false);
            // A roster without its account id or device list counts as unreadable, the same as
            // malformed JSON.
            return roster is { AccountId: not null, Devices: not null } ? roster : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
