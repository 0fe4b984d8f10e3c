/*
 * Lists the operations the UI can request from the elevated assistant through IpcRequest.Command.
 */
namespace Guardian.Core.Ipc;

/// <summary>
/// There is no string converter attribute, so members go on the wire as integer positions;
/// inserting or reordering members shifts the value of every member after it.
/// </summary>
public enum IpcCommand
{
    ProtocolVersion,
    Status,
    IsInstalled,
    Install,
    AddSite,
    ListSites,
    RefreshCurated,
    ReportSite,
    BlockApp,
    ListBlockedApps,
    RemoveBlockedApp,
    UnremoveBlockedApp,
    SetMode,
    SetAdBlock,
    SetSafeSearch,
    VerifyPartnerPassword,
    SetNotify,
    TestNotify,
    EnrollRelay,
    ListMessages,
    ChangePartnerPassword,
    SetPasswordHere,
    ClaimDevice,
    RemoveSite,
    UnremoveSite,
    RequestUnlock,
    UnlockStatus,
    CancelUnlock,
    Uninstall,
    EmergencyUninstall,
    RequestRemoval,
    CancelRemovalRequest,
    ResumeProtection,
    SetYouTubeComments,
}
