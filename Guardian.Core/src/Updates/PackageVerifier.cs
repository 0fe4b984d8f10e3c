using System.Security.Cryptography;

namespace Guardian.Core.Updates;

/// <summary>
/// Checks a downloaded package through a stream the caller keeps open: size and SHA-256 against the manifest
/// and, when required, Authenticode through the same file handle.
/// </summary>
public static class PackageVerifier
{
    public static PackageVerifyResult Verify(UpdateManifest manifest, Stream package, bool requireAuthenticode)
    {
        var hash = VerifyHash(manifest, package);
        if (!hash.Success || !requireAuthenticode)
        {
            return hash;
        }

        if (!OperatingSystem.IsWindows() || package is not FileStream file)
        {
            return PackageVerifyResult.Fail("authenticode_unsupported_platform");
        }

        var signed = WinTrustNative.VerifyFileHandle(file.SafeFileHandle.DangerousGetHandle(), file.Name, out var leaf);
        leaf?.Dispose();
        return signed.Success ? hash : PackageVerifyResult.Fail(signed.Reason ?? "authenticode_failed");
    }

    public static PackageVerifyResult VerifyHash(UpdateManifest manifest, Stream package)
    {
        if (package.Length != manifest.Size)
        {
            return PackageVerifyResult.Fail("size_mismatch");
        }

        package.Position = 0;
        string actual = Convert.ToHexString(SHA256.HashData(package));
        return actual.Equals(manifest.Sha256Hex?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? PackageVerifyResult.Ok
            : PackageVerifyResult.Fail("sha256_mismatch");
    }
}
