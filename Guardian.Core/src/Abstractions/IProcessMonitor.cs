/*
 * Contract for a process monitor with async start and stop calls, plus a synchronous accessor for
 * the current remote-session evidence.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface IProcessMonitor
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    /// <summary>Last-sampled snapshot of remote-tool evidence.</summary>
    IReadOnlyList<RemoteSessionEvidence> GetCurrentEvidence();
}
