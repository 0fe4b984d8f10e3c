/*
 * Contract that handles one payment webhook envelope and returns a PaymentWebhookResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Models;

namespace Guardian.Core.Abstractions;

public interface IPaymentWebhookHandler
{
    Task<PaymentWebhookResult> HandleAsync(PaymentWebhookEnvelope envelope, CancellationToken cancellationToken);
}
