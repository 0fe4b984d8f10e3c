/*
 * Contract to create checkout sessions and look them up by id; the lookup may return null, so
 * callers must handle that.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface ICheckoutSessionClient
{
    Task<CheckoutSession> CreateSessionAsync(CheckoutSessionRequest request, CancellationToken cancellationToken);
    Task<CheckoutSession?> GetSessionAsync(string sessionId, CancellationToken cancellationToken);
}
