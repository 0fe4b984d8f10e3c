using Guardian.Core.Ipc;

namespace Guardian.Service.Ipc;

/// <summary>The enrollment file: the shared secret salted into every token hash and the enrolled clients.</summary>
public sealed class IpcEnrollmentDocument
{
    public string? SharedSecret { get; set; }
    public List<EnrolledClientRecord> EnrolledClients { get; set; } = [];
}

/// <summary>TokenHash is HashToken(token + ":" + shared secret); the hint is the executable name attestation expects.</summary>
public sealed record EnrolledClientRecord(
    string ClientId,
    IpcClientRole Role,
    string TokenHash,
    string? ExecutablePathHint);
