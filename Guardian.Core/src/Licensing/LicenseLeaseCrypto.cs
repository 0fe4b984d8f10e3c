using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Guardian.Core.Models;

namespace Guardian.Core.Licensing;

/// <summary>
/// RSA + SHA-256 signing and verification for <see cref="LicenseLease"/> payloads.
/// </summary>
public static partial class LicenseLeaseCrypto
{
    /// <summary>
    /// This is the first field of the signed payload. Changing it makes every lease signed earlier
    /// fail verification.
    /// </summary>
    public const string SignatureVersion = "v1";

    /// <summary>
    /// Production public key used to verify signed leases.
    /// </summary>
    public const string ProductionPublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAnSkm+f9lfCQKhBTZHj4Y
ylTfOapCpHtP99iYptsezjAoRvXI0e5/RMj9I2OMqIp85lsCrNPUShHft6HYs93d
Grc+Q86wKU9NE8smpfHu0UzBYBC4c2dfentVUiVTZH6QU7CrxVX7DtQt15RwBLZY
7NvbdMeXPfP7F2Xrumc/uZCMpCEyp1EebvKYTZvUVl1+mh7e+ialYMWYQ1uikZV3
zdKDeWhyaRjgfjg1uV/KfsnrhkXqluXuWkyvaiMI7LBprf+MXQhFBeoV/ZtAo8LT
2hTSV6xffdcu7QjzFeyI+/l2fGQaSR0YTcebjMWddno2307nx4hxFZvTug/0z+2d
47pnP2aTItPBXfE3E6CTyyPZLlg6CErbodE1xijVT/ZMz+leQRVew4rl7J8kqcwX
tenIAeZVucETa9B+T49ym6sLLhWM5JcTFcX+YoaY2vpQfaJyaqWxnZTy4RB05RpQ
J7TNGwuIFEM6EeiSXGNAyw5RVQ40RsYLZIhUgeZMLGhLAgMBAAE=
-----END PUBLIC KEY-----";

    /// <summary>
    /// Predecessor key slot; empty when no previous key is trusted.
    /// </summary>
    public const string PreviousProductionPublicKeyPem = "";

    public const int InstallIdMaxLength = 64;

    private static string? _ephemeralTrustKey;

    /// <summary>
    /// Development signing keys are not available in this build.
    /// </summary>
    public static bool DevelopmentKeysEnabled => false;

    /// <summary>Canonical pipe-joined payload covered by the signature.</summary>
    public static string CanonicalPayload(LicenseLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // A null install id is signed as empty. TryVerify and MatchesDevice reject such leases
        // before the payload matters.
        var installId = lease.InstallId ?? "";
        var fields = new[]
        {
            SignatureVersion,
            lease.AccountId.Trim(),
            lease.DeviceId.Trim(),
            installId.Trim(),
            FormatTimestamp(lease.IssuedAt),
            FormatTimestamp(lease.ExpiresAt),
            FormatTimestamp(lease.GraceExpiresAt),
            lease.PlanName.Trim(),
            lease.DeviceLimit.ToString(CultureInfo.InvariantCulture)
        };
        // Field order and formatting must match the signer exactly, or every existing signature
        // stops verifying.
        return string.Join('|', fields);
    }

    /// <summary>
    /// Formats in UTC at whole-second precision. For example, 10:15:30.999+02:00 becomes
    /// "...T08:15:30Z", so sub-seconds and offsets never affect the signature.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset value) =>
        value.ToUniversalTime().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Alphanumeric + dash, ≤64.</summary>
    public static bool IsValidInstallId(string? installId)
    {
        if (string.IsNullOrWhiteSpace(installId))
        {
            return false;
        }
        if (installId.Length > InstallIdMaxLength)
        {
            return false;
        }
        // The pattern is anchored and excludes spaces, so a padded id fails here even though
        // MatchesDevice trims afterwards.
        return InstallIdCharset().IsMatch(installId);
    }

    /// <summary>Verify RSA-PKCS1v1.5 + SHA-256 over canonical payload using the trusted public keys.</summary>
    public static bool TryVerify(LicenseLease? lease)
    {
        if (lease is null || string.IsNullOrWhiteSpace(lease.Signature))
        {
            return false;
        }
        // The install id is checked before any base64 or RSA work, so an unbound lease is rejected
        // cheaply.
        if (!IsValidInstallId(lease.InstallId))
        {
            return false;
        }

        var canonicalBytes = Encoding.UTF8.GetBytes(CanonicalPayload(lease));
        byte[] signatureBytes;
        try
        {
            // Malformed base64 counts as unverified rather than throwing.
            signatureBytes = Convert.FromBase64String(lease.Signature.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // Keys are tried in the order production, previous, then ephemeral; the first successful
        // key returns.
        foreach (var pem in EnumerateTrustedPublicKeys())
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                if (rsa.VerifyData(canonicalBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
                // Try next key.
            }
        }
        return false;
    }

    /// <summary>Sign an unsigned lease (caller owns <c>Signature</c> = null) with private key PEM — tests and servers.</summary>
    public static string Sign(LicenseLease unsigned, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(unsigned);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        var canonicalBytes = Encoding.UTF8.GetBytes(CanonicalPayload(unsigned));
        using var rsa = RSA.Create();
        // Nothing is caught here, so key and signing errors propagate to the caller.
        rsa.ImportFromPem(privateKeyPem.AsSpan());
        var signature = rsa.SignData(canonicalBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    /// <summary>
    /// The payload excludes Signature, so any signature already on the input is replaced, not
    /// chained.
    /// </summary>
    public static LicenseLease SignLease(LicenseLease unsigned, string privateKeyPem) =>
        unsigned with { Signature = Sign(unsigned, privateKeyPem) };

    /// <summary>
    /// No signing key is configured in this build. Returns false so tests and
    /// development tooling must supply their own key explicitly.
    /// </summary>
    public static bool TrySignWithConfiguredKey(LicenseLease unsigned, out LicenseLease signed)
    {
        // On false, signed is the input unchanged; callers must check the return value.
        signed = unsigned;
        return false;
    }

    /// <summary>
    /// True when the lease was issued for this device + install.
    /// The install id is required; empty deviceId/accountId are skipped.
    /// </summary>
    public static bool MatchesDevice(LicenseLease lease, string expectedDeviceId, string expectedInstallId, string? expectedAccountId = null)
    {
        if (!IsValidInstallId(lease.InstallId))
        {
            return false;
        }
        // A blank expected install id always fails, unlike device and account, which are skipped
        // when blank.
        if (string.IsNullOrWhiteSpace(expectedInstallId) ||
            !string.Equals(lease.InstallId.Trim(), expectedInstallId.Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        // Comparisons are ordinal, so a difference in case is a mismatch.
        if (!string.IsNullOrWhiteSpace(expectedDeviceId) &&
            !string.Equals(lease.DeviceId.Trim(), expectedDeviceId.Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        if (!string.IsNullOrWhiteSpace(expectedAccountId) &&
            !string.Equals(lease.AccountId.Trim(), expectedAccountId.Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Install a PEM public key as an ephemeral trust anchor for the current process.
    /// Clears it when <paramref name="publicKeyPem"/> is null or empty.
    /// </summary>
    internal static void SetEphemeralTrustKey(string? publicKeyPem)
    {
        // Literal "\n" escapes become real newlines so a single-line PEM still imports.
        // Whitespace-only input clears the key.
        _ephemeralTrustKey = string.IsNullOrWhiteSpace(publicKeyPem)
            ? null
            : publicKeyPem.Replace("\\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// The iterator is lazy: the ephemeral key is read at enumeration time, so setting or clearing
    /// it affects the next verification.
    /// </summary>
    public static IEnumerable<string> EnumerateTrustedPublicKeys()
    {
        if (!string.IsNullOrWhiteSpace(ProductionPublicKeyPem))
        {
            yield return ProductionPublicKeyPem;
        }
        if (!string.IsNullOrWhiteSpace(PreviousProductionPublicKeyPem))
        {
            yield return PreviousProductionPublicKeyPem;
        }
        if (!string.IsNullOrWhiteSpace(_ephemeralTrustKey))
        {
            yield return _ephemeralTrustKey;
        }
    }

    [GeneratedRegex("^[A-Za-z0-9-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex InstallIdCharset();
}
