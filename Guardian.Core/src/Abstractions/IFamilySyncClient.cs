using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

/// <summary>Syncs this install's device roster with the Guardian backend.</summary>
public interface IFamilySyncClient
{
    /// <summary>
    /// Both roster reads may return null, so callers must cope with having no roster document at
    /// all.
    /// </summary>
    Task<FamilyRosterDocument?> GetRosterAsync(CancellationToken cancellationToken);

    /// <summary>Registers this device with the cloud account.</summary>
    Task UpsertDeviceAsync(DeviceStatus device, CancellationToken cancellationToken);

    /// <summary>Re-pulls the cloud roster.</summary>
    Task<FamilyRosterDocument?> RefreshFromCloudAsync(CancellationToken cancellationToken);
}
