/*
 * Contract for starting a setup operation by its identifier and getting its launch result.
 */
namespace Guardian.Api;

public interface ISetupOperationLauncher
{
    Task<SetupLaunchResult> LaunchAsync(string operationId, CancellationToken ct);
}
