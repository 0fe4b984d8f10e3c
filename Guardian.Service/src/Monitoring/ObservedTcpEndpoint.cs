/*
 * A snapshot of one process's identity, lineage, signature and timing attributes, which the
 * remote-session heuristics read as input, and a record that binds such a process to a matched
 * remote tool definition along with the identity level and session-process judgement reached for
 * it.
 */
using Guardian.Core.Intelligence;
using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

public sealed class ObservedProcess
{
    public required int ProcessId { get; init; }
    public required string ProcessName { get; init; }
    public string? Path { get; init; }
    public string? CompanyName { get; init; }
    /// <summary>
    /// Subject CN from Authenticode on the main executable, when validated.
    /// </summary>
    public string? AuthenticodePublisher { get; init; }
    public string? ProductVersion { get; init; }
    public int? ParentProcessId { get; init; }
    public int? WindowsSessionId { get; init; }
    public DateTimeOffset? CreationTime { get; init; }
    public string? CommandLine { get; init; }
    public string? UserSid { get; init; }
    public string? IntegrityLevel { get; init; }
    public bool? IsElevated { get; init; }

    // Alias for AuthenticodePublisher.
    public string? Signer => AuthenticodePublisher;

    /// <summary>SHA-256 of the process image.</summary>
    public string? FileHashSha256 { get; init; }

    /// <summary>
    /// Defaults to "Unknown", which IsUnsignedOrUnknownPublisher matches by substring, so a process
    /// built without setting this counts as unsigned even when its publisher is filled in.
    /// </summary>
    public string SignatureState { get; init; } = "Unknown";
    /// <summary>
    /// Timestamp of the image file, separate from the process start in CreationTime;
    /// IsRecentlyIntroducedBinary looks only at this one.
    /// </summary>
    public DateTimeOffset? FileCreationTime { get; init; }
    public string? MainWindowTitle { get; init; }
}

public sealed record RemoteToolMatch(RemoteToolDefinition Tool, ObservedProcess Process, IdentityLevel IdentityLevel, bool LooksLikeSessionProcess, RemoteToolIdentity Identity);
