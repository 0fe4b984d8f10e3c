/*
 * Holds yes/no evidence flags for one behavioral chain, plus the IDs of the events behind them,
 * and derives one verdict. The remote-payload critical path holds only when all three
 * prerequisites (untrusted recent remote session, new payload, causal link) are true and at least
 * one of six aggravating factors is present.
 */
namespace Guardian.Core.Correlation;

public sealed record BehavioralChainFeatures(
    bool HasUntrustedRecentlyIntroducedRemoteSession,
    bool HasNewlyIntroducedPayload,
    bool HasCausalAssociationToSession,
    bool HasElevation,
    bool HasTempOrDownloadsOrigin,
    bool HasSuspiciousScriptHost,
    bool HasPersistenceCreation,
    bool HasUnknownOrPoorSigner,
    bool HasUnexpectedInstaller,
    IReadOnlyList<Guid> RelatedEventIds,
    string? UnexpectedInstallerFileName = null)
{
    /// <summary>
    /// Every flag is false and there are no related events, so none of the derived properties can
    /// be true.
    /// </summary>
    public static BehavioralChainFeatures Empty { get; } = new(
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        Array.Empty<Guid>());

    public bool MeetsRemotePayloadChainPrerequisites =>
        HasUntrustedRecentlyIntroducedRemoteSession
        && HasNewlyIntroducedPayload
        && HasCausalAssociationToSession;

    public bool HasAggravatingFactor =>
        HasElevation
        || HasTempOrDownloadsOrigin
        || HasSuspiciousScriptHost
        || HasPersistenceCreation
        || HasUnknownOrPoorSigner
        || HasUnexpectedInstaller;

    public bool MatchesRemotePayloadCriticalPath =>
        MeetsRemotePayloadChainPrerequisites && HasAggravatingFactor;
}
