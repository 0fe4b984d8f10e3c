namespace Guardian.Core.Ipc;

/// <summary>Grants (Enabled) or revokes trust for a helper's remote session.</summary>
public sealed record SetTrustedHelperPayload(
    string? RemoteToolId,
    bool Enabled,
    string? TrustId = null,
    string? HelperId = null,
    string? PartnerOrDeskId = null,
    string? ExecutableIdentity = null,
    string? DeviceFingerprint = null,
    string? UserSid = null,
    string? DisplayName = null,
    DateTimeOffset? ExpiresAt = null);

public sealed record RestoreSessionPayload(Guid IncidentId, string? RemoteToolId = null);

public sealed record ConnectionApprovalSnapshotPayload(
    string Mode,
    bool UserPinConfigured,
    bool LocalApprovalAvailable,
    IReadOnlyList<PendingConnectionPayload> Pending,
    IReadOnlyList<BlockedAddressPayload> Blocked,
    bool PinFallback);

/// <summary>What the service made of a browser report; ScanAllWindows is true while a remote session is live.</summary>
public sealed record BrowserSignalIngestResult(
    string Category,
    bool SoftBlock,
    bool Scareware,
    bool Financial,
    string? DomainHost,
    bool ScanAllWindows,
    IReadOnlyList<string> ScarewarePhrases);
