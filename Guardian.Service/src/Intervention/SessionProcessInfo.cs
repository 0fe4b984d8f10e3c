/*
 * One observed process: PID and name, with optional image and session details.
 */
namespace Guardian.Service.Intervention;

public sealed record SessionProcessInfo(
    int ProcessId,
    string ProcessName,
    string? Path = null,
    DateTimeOffset? CreationTime = null,
    int? WindowsSessionId = null,
    string? FileHashSha256 = null,
    string? Signer = null);
