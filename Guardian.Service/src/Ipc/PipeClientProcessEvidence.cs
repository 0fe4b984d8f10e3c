namespace Guardian.Service.Ipc;

/// <summary>What the OS reports about the process at the other end of the pipe; null where it could not be observed.</summary>
public sealed record PipeClientProcessEvidence(
    string? UserSid,
    int? ProcessId,
    string? ImagePath,
    int? SessionId);
