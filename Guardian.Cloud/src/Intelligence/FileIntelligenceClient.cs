using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Guardian.Core.Updates;

namespace Guardian.Cloud.Intelligence;

/// <summary>
/// Offers the signed bundle dropped at cloud/inbox/intelligence-bundle.json when it verifies and is
/// newer than the current one.
/// </summary>
public sealed class FileIntelligenceClient : IIntelligenceClient
{
    private readonly CloudStorageRoot _root;

    public FileIntelligenceClient(CloudStorageRoot root)
    {
        _root = root;
        _root.EnsureDirectories();
    }

    /// <summary>
    /// Null leaves the next check interval to the caller.
    /// </summary>
    public int? SuggestedNextCheckSeconds => null;

    public Task<IntelligenceFetchResult?> FetchLatestAsync(int currentBundleVersion, CancellationToken cancellationToken)
    {
        var path = _root.PendingIntelligencePath;
        // The inbox file is left in place, so every fetch re-reads and re-verifies it; a bundle
        // not newer than currentBundleVersion yields null.
        IntelligenceFetchResult? result = null;
        if (ProgramDataAcl.CanLoad(path)
            && IntelligenceSignedEnvelope.TryParse(File.ReadAllText(path), out var envelope)
            && IntelligenceBundleCrypto.TryAcceptEnvelope(envelope, currentBundleVersion, requireNewer: true, out var bundle, out _))
            result = new IntelligenceFetchResult(bundle!, envelope.BundleText, envelope);
        return Task.FromResult(result);
    }
}
