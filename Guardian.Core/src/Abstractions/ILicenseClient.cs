/*
 * Contract for license leases: read a cached lease, refresh a lease and persist a lease; both
 * reads may yield null.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface ILicenseClient
{
    Task<LicenseLease?> GetCachedLeaseAsync(CancellationToken cancellationToken);
    Task<LicenseLease?> RefreshAsync(CancellationToken cancellationToken);
    Task PersistAsync(LicenseLease lease, CancellationToken cancellationToken);
}
