using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Guardian.Core.Updates;

namespace Guardian.Cloud.Intelligence;

/// <summary>
/// Keeps the active intelligence bundle under intelligence/. Only the signed envelope
/// (active-envelope.json) is trusted on load; active-bundle.json is a readable copy.
/// </summary>
public sealed class FileIntelligenceStore : IIntelligenceStore
{
    private readonly CloudStorageRoot _root;

    public FileIntelligenceStore(CloudStorageRoot root)
    {
        _root = root;
        _root.EnsureDirectories();
    }

    /// <summary>The verified active bundle when it is not older than the embedded baseline, else the baseline.</summary>
    public IntelligenceBundle LoadVerifiedOrBaseline()
    {
        var baseline = IntelligenceBundleSerializer.LoadBaseline();
        // Passing the baseline version as the minimum means an active bundle older than the
        // embedded baseline is ignored and the baseline is returned.
        return TryLoadVerified(baseline.BundleVersion) ?? baseline;
    }

    public Task<IntelligenceBundle?> GetActiveAsync(CancellationToken cancellationToken) =>
        Task.FromResult(TryLoadVerified(0));

    /// <summary>
    /// Only the envelope written by SaveEnvelopeAsync is read back by this store; the file written
    /// here is not consulted on load.
    /// </summary>
    public Task SaveAsync(IntelligenceBundle bundle, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(_root.ActiveIntelligencePath, IntelligenceBundleSerializer.Serialize(bundle), cancellationToken);

    public Task SaveVerifiedTextAsync(string bundleText, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(_root.ActiveIntelligencePath, bundleText, cancellationToken);

    public Task SaveEnvelopeAsync(IntelligenceSignedEnvelope envelope, CancellationToken cancellationToken) =>
        File.WriteAllTextAsync(_root.ActiveIntelligenceEnvelopePath,
            System.Text.Json.JsonSerializer.Serialize(envelope, IntelligenceSignedEnvelopeJson.Options), cancellationToken);

    private IntelligenceBundle? TryLoadVerified(int minBundleVersion)
    {
        var path = _root.ActiveIntelligenceEnvelopePath;
        if (!ProgramDataAcl.CanLoad(path) || !IntelligenceSignedEnvelope.TryParse(File.ReadAllText(path), out var envelope))
            return null;
        // requireNewer is false, so a bundle whose version equals the minimum is accepted.
        return IntelligenceBundleCrypto.TryAcceptEnvelope(envelope, minBundleVersion, requireNewer: false, out var bundle, out _)
            ? bundle
            : null;
    }
}
