namespace Guardian.Core.Updates;

public sealed record AuthenticodeVerifyResult(bool Success, string? SignerSubject, string? Reason)
{
    public static AuthenticodeVerifyResult Ok(string signerSubject) => new(true, signerSubject, null);

    public static AuthenticodeVerifyResult Fail(string reason) => new(false, null, reason);
}

/// <summary>
/// Authenticode check of a file on disk through WinVerifyTrust. Off Windows every file fails.
/// </summary>
public static class AuthenticodeVerifier
{
    public static AuthenticodeVerifyResult VerifyFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return AuthenticodeVerifyResult.Fail("authenticode_unsupported_platform");
        }

        try
        {
            // The handle stays open during verification, so the file cannot be swapped underneath.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var result = WinTrustNative.VerifyFileHandle(stream.SafeFileHandle.DangerousGetHandle(), path, out var leaf);
            leaf?.Dispose();
            return result;
        }
        catch (Exception ex)
        {
            return AuthenticodeVerifyResult.Fail("authenticode_error:" + ex.GetType().Name);
        }
    }
}
