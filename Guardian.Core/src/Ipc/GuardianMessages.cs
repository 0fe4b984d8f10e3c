/*
 * Immutable record payloads for the IPC layer; each record carries only data, and optional members
 * default to null or false so callers can omit them.
 */
namespace Guardian.Core.Ipc;

public sealed record GuardianProfilePayload(string DisplayName, string Phone, bool PinConfigured);

public sealed record ApproveConnectionPayload(string Address, string Scope);

/// <summary>
/// Both members are optional, so nothing here requires a refusal to name either a request id or an
/// address.
/// </summary>
public sealed record RefuseConnectionPayload(string? RequestId = null, string? Address = null);

public sealed record SetProtectionEnabledPayload(bool Enabled);

public sealed record DeviceCodePayload(string Code, string? Name = null, string? TermsVersion = null, bool Agreed = false);

public sealed record DismissTermsNoticePayload(string Version);

/// <summary>
/// Error and Message must be passed positionally but may be null.
/// </summary>
public sealed record DeviceLinkPreviewPayload(
    bool Ok,
    string? Error,
    string? Message,
    string? AccountName = null,
    string? AccountEmail = null,
    string? TermsVersion = null,
    string? TermsUrl = null);
