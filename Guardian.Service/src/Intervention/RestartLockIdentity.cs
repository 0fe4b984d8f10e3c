/*
 * Describes a process image a restart lock applies to, by name plus optional path, hash and
 * signer.
 */
namespace Guardian.Service.Intervention;

public sealed record RestartLockIdentity(
    string ProcessName,
    string? ImagePath = null,
    string? FileHashSha256 = null,
    string? Signer = null)
{
    public bool HasStrongIdentity => !string.IsNullOrWhiteSpace(ImagePath) || !string.IsNullOrWhiteSpace(FileHashSha256);
}
