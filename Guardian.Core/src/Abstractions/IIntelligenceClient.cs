/*
 * Contract for fetching the latest intelligence bundle given the current bundle version, plus a
 * nullable suggested next-check delay in seconds.
 */
using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Intelligence;

namespace Guardian.Core.Abstractions;

public interface IIntelligenceClient
{
    Task<IntelligenceFetchResult?> FetchLatestAsync(int currentBundleVersion, CancellationToken cancellationToken);
    int? SuggestedNextCheckSeconds { get; }
}
