namespace Guardian.Core.Ipc;

/// <summary>
/// Payload wire: cadena local para intake remoto controlado.
/// </summary>
public sealed record LabIngestRemotePayloadChainPayload(
    int ParentProcessId,
    int WindowsSessionId,
    string UserSid,
    string ToolId = "screenconnect",
    string? SessionExecutablePath = null);
