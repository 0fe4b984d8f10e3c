using Guardian.Core.Models;

namespace Guardian.Core.DTOs;

/// <summary>StatusSnapshotPayload.ProtectionDisplay values, as the service writes them.</summary>
public static class ProtectionState
{
    public const string AttentionNeeded = nameof(ProtectionDisplayState.AttentionNeeded);
    public const string InterventionInProgress = nameof(ProtectionDisplayState.InterventionInProgress);
    public const string InterventionFailed = nameof(ProtectionDisplayState.InterventionFailed);
    public const string LicenseGrace = nameof(ProtectionDisplayState.LicenseGrace);
}
