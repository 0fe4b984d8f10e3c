/*
 * Contract for making sure an agent runs in a given session.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Core.Abstractions;

public interface IAgentLifecycle
{
    Task EnsureAgentRunningAsync(int sessionId, CancellationToken cancellationToken);
}
