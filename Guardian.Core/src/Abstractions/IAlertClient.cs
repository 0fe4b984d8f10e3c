/*
 * Contract for sending a guardian an incident notification, with an optional alert outcome that
 * defaults to null.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface IAlertClient
{
    Task NotifyGuardianAsync(Models.Incident incident, CancellationToken cancellationToken, string? alertOutcome = null);
}
