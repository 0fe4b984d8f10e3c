/*
 * Declares two integration contracts: one discovers setup capabilities and describes the device
 * and its hardware, and one blocks or rolls back recorded response actions through a broker.
 */
using Guardian.Broker.Protocol;
using Guardian.Core;

namespace Guardian.Api;

public interface ISetupCapabilitySource
{
    Task<List<SetupCapability>> DiscoverAsync(CancellationToken ct);
    DeviceInfo EnsureDevice();
    List<HardwareComponent> GetHardware();
}

public interface IResponseBroker
{
    bool IsConfigured { get; }
    Task<BrokerResult> BlockAsync(ActionRecord action, Incident incident, CancellationToken cancellationToken);
    Task<BrokerResult> RollbackAsync(ActionRecord action, CancellationToken cancellationToken);
}
