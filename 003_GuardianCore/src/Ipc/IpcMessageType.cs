namespace Guardian.Core.Ipc
{
    /// <summary>
    /// Agent and clients must agree on these numbers, so append new types rather than renumbering.
    /// </summary>
    public enum IpcMessageType
    {
        StatusSnapshot = 0,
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
        PendingAlertsRequest = 13,
        Ack = 14,
        DebugInjectSignals = 15,
        /// <summary>
        /// With this message a client declares the IpcClientRole it intends to act as afterwards.
        /// </summary>
        ClientAuthenticate = 16,
        RestoreSession = 17,
        BrowserSignalReport = 18,
        FamilyDevicesSnapshot = 19,
        LicenseStatus = 20,
        IncidentStorySnapshot = 21,
        ProtectionHistoryList = 22,
        TrustedHelpersList = 23,
        LabIngestRemotePayloadChain = 24,
        ApproveConnection = 25,
        ConnectionApprovalSnapshot = 26,
        SetApprovalMode = 27,
        SetUserApprovalPin = 28,
        PreviewDeviceLink = 29,
        LinkDevice = 30,
        DeviceLinkStatus = 31,
        RefuseConnection = 32,
        SetProtectionEnabled = 33,
        DismissTermsNotice = 34
    }
}
