using System;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface IRemoteSessionController
{
    /// <summary>Stable identifier shared by this controller's detection, risk-scoring, and intervention logic.</summary>
    string ToolId { get; }

    /// <summary>
    /// A detection result must not stand in for an interrupt outcome; InterruptAsync re-checks
    /// state itself.
    /// </summary>
    Task<RemoteSessionEvidence> DetectStateAsync(CancellationToken cancellationToken);

    /// <returns><see cref="InterventionOutcome.NotAttempted" /> when the target is already gone;
    /// otherwise <see cref="InterventionOutcome.Succeeded" />,
    /// <see cref="InterventionOutcome.PartiallySucceeded" />, or <see cref="InterventionOutcome.Failed" />
    /// based on verified state after attempting (never assumed from a recent detection).</returns>
    Task<InterventionOutcome> InterruptAsync(Guid incidentId, CancellationToken cancellationToken);

    /// <summary>
    /// Each intervention step takes the incident id, so every action is tied back to one incident.
    /// </summary>
    Task PreventImmediateRestartAsync(Guid incidentId, CancellationToken cancellationToken);

    Task<bool> RestoreIfAuthorizedAsync(Guid incidentId, CancellationToken cancellationToken);
}
