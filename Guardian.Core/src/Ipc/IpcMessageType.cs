/*
 * Each member has an explicit value from 0 to 42 with no gaps, so a new type added at 43 leaves
 * existing numbers unchanged. Renumbering or reordering members would break any peer that stores
 * or exchanges the numeric form.
 */
namespace Guardian.Core.Ipc
{
    public enum IpcMessageType
    {
        Status = 0,
        RiskAlert = 1,
        IncidentUpdate = 2,
        ProtectionStateChanged = 3,
        RequestDashboard = 4,
        RequestGuardianCall = 5,
        RequestTemporaryUnlock = 6,
        SetTrustedHelper = 7,
        UpdateSettings = 8,
        SetGuardian = 9,
        GetGuardian = 10,
        AgentHello = 11,
        AgentHeartbeat = 12,
        PollPendingAlert = 13,
        Ack = 14,
        DebugInjectSignals = 15,
        ClientAuthenticate = 16,
        RestoreSession = 17,
        BrowserSignalReport = 18,
        FamilyDevicesSnapshot = 19,
        LicenseStatus = 20,
        RequestIncidentStory = 21,
        RequestProtectionHistory = 22,
        ListTrustedHelpers = 23,
        LabIngestRemotePayloadChain = 24,
        ApproveConnection = 25,
        GetConnectionApprovalSnapshot = 26,
        SetApprovalMode = 27,
        SetUserApprovalPin = 28,
        PreviewDeviceTransfer = 29,
        ExecuteDeviceTransfer = 30,
        GetDeviceLinkStatus = 31,
        RefuseConnection = 32,
        SetProtectionEnabled = 33,
        DismissTermsNotice = 34,
        Error = 35,
        ApprovalRespond = 36,
        ApplyPendingDecision = 37,
        RequestElevatedAction = 38,
        ApproveElevatedAction = 39,
        DenyConnection = 40,
        TestEscalation = 41,
        /// <summary>
        /// InvalidEnvelope has the highest value, so new members belong after it.
        /// </summary>
        InvalidEnvelope = 42
    }
}
