/*
 * Contract for device cloud calls: registration returns a result, while a heartbeat returns only
 * task completion.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface IDeviceCloudClient
{
    Task<DeviceRegistrationResult> RegisterAsync(DeviceRegistrationRequest request, CancellationToken cancellationToken);
    Task HeartbeatAsync(DeviceHeartbeatRequest request, CancellationToken cancellationToken);
}
