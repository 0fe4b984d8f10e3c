/*
 * Contract for intelligence persistence: reads the active bundle, which may be null, and saves a
 * bundle, its verified text or its signed envelope, the same three pieces an
 * IntelligenceFetchResult carries.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Intelligence;

namespace Guardian.Core.Abstractions;

public interface IIntelligenceStore
{
    Task<IntelligenceBundle?> GetActiveAsync(CancellationToken cancellationToken);
    Task SaveAsync(IntelligenceBundle bundle, CancellationToken cancellationToken);
    Task SaveVerifiedTextAsync(string bundleText, CancellationToken cancellationToken);
    Task SaveEnvelopeAsync(IntelligenceSignedEnvelope envelope, CancellationToken cancellationToken);
}
