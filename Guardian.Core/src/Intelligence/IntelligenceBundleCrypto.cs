/*
 * Verifies and produces RSA signatures over intelligence bundles and gates bundle updates on them.
 * Signer and verifier both sign a pipe-joined canonical string of signature version, bundle
 * version, generation time and SHA-256 hex rather than the bundle itself, so a separate hash
 * comparison ties the text to the signature. TryAcceptEnvelope and both TryAcceptUpdate overloads
 * feed one pipeline: version gate, hash check, TryVerify against each embedded public key, then
 * JSON parsing and a recheck of the parsed version. Everything shared is a constant; nothing is
 * cached between calls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Guardian.Core.Intelligence;

public static class IntelligenceBundleCrypto
{
    public const string SignatureVersion = "intel-v1";

    /// <summary>
    /// Compared, after trimming and ignoring case, with an optional caller key id; it does not
    /// choose which key TryVerify uses.
    /// </summary>
    public const string ProductionKeyId = "19a90fb4ec2d6cfb";

    public const string ProductionPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtv8DAHc0aszF/1o9MP+J\r\n" +
        "o+LJ4GDExtQsaPj+rTvoG16NxdY9WcmjLpRtJBWsiIYBeM5HiraV0DfJAInpTs2a\r\n" +
        "SamW2u6zwhwUuPloFKn3HBzwUJATa5uAhxk2s9qpeVIZNN9a4fx7MEuxboS8RYxi\r\n" +
        "AZlsAPCKiO+qosxUvrzND1bFZl6krDw+7sSl4kjztJ6vh1GLlBC46WurdgAivxrB\r\n" +
        "HTrjs5mzyt3RnG/APMC+ByZdPFC+i6vBPaO5oBZmekIehcf+CSJf19aM/JYSZZue\r\n" +
        "SH8kkQHg7zJQLbMK359sGkZHZfHrFr+myamaHfoMtWrNxxS/Gn50EfpWClB6kXWp\r\n" +
        "j/VehFsj4E3GmmCg2jCmeCX//G0bG/YpbtdXGYKmOauEtQupF5qzh40CbUoxmre6\r\n" +
        "lnd0xluGVCe/plHOqNrINEDaLDsC2T8atzVTOqEOa8UVxaGK8RuOf7+HtMuL1X2q\r\n" +
        "8+56Z/uslGjdlOI4loqfGlPWW3ybhunBcW2859ZzVsJlAgMBAAE=\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Second trust slot: EnumerateTrustedPublicKeys skips it while blank, and TryVerify's key-id
    /// check depends on whether it is blank.
    /// </summary>
    public const string PreviousProductionPublicKeyPem = "";

    /// <summary>
    /// Yields the keys in order, current first, skipping blank or whitespace-only entries, so
    /// TryVerify never tries to import an empty PEM.
    /// </summary>
    internal static IEnumerable<string> EnumerateTrustedPublicKeys()
    {
        foreach (var pem in new[]
                 {
                     ProductionPublicKeyPem, PreviousProductionPublicKeyPem,
                 })
        {
            if (!string.IsNullOrWhiteSpace(pem))
                yield return pem;
        }
    }

    /// <summary>
    /// Builds the exact text that Sign and TryVerify both sign, e.g. version 3 gives
    /// "intel-v1|3|&lt;trimmed generatedAt&gt;|&lt;trimmed, lowercased hash&gt;". Case and stray
    /// spaces in the hash therefore do not matter, but generatedAt must match the signed text
    /// character for character; a null generatedAt or hash throws here.
    /// </summary>
    public static string CanonicalPayload(int bundleVersion, string generatedAt, string sha256Hex)
        => string.Join('|',
            SignatureVersion,
            bundleVersion.ToString(CultureInfo.InvariantCulture),
            generatedAt.Trim(),
            NormalizeSha256(sha256Hex));

    /// <summary>
    /// Gives UTC with whole seconds and a literal Z, dropping fractions and offsets, so one instant
    /// always yields the same canonical payload.
    /// </summary>
    public static string FormatGeneratedAt(DateTimeOffset value)
        => value.ToUniversalTime().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static string ComputeSha256Hex(string bundleText)
    {
        ArgumentNullException.ThrowIfNull(bundleText);
        // Hashes the UTF-8 bytes, so the text must arrive with identical characters and line
        // endings; the result is 64 lowercase hex digits.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(bundleText));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool Sha256Matches(string bundleText, string expectedSha256Hex)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256Hex))
            return false;

        return string.Equals(
            ComputeSha256Hex(bundleText),
            NormalizeSha256(expectedSha256Hex),
            StringComparison.Ordinal);
    }

    public static bool TryVerify(
        int bundleVersion,
        string generatedAt,
        string sha256Hex,
        string signatureBase64,
        string? keyId = null)
    {
        if (string.IsNullOrWhiteSpace(generatedAt)
            || string.IsNullOrWhiteSpace(sha256Hex)
            || string.IsNullOrWhiteSpace(signatureBase64))
            return false;

        // An explicit key id other than the production one is rejected up front only while the
        // previous-key slot is blank; otherwise the id is ignored and every trusted key is tried.
        if (!string.IsNullOrWhiteSpace(keyId)
            && !string.Equals(keyId.Trim(), ProductionKeyId, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(PreviousProductionPublicKeyPem))
            return false;

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        var payload = Encoding.UTF8.GetBytes(CanonicalPayload(bundleVersion, generatedAt, sha256Hex));

        // The first key that verifies wins; a key that fails to import throws
        // CryptographicException, which is swallowed so the next key is tried.
        foreach (var pem in EnumerateTrustedPublicKeys())
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem.AsSpan());
                if (rsa.VerifyData(
                        payload,
                        signatureBytes,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1))
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
                // Try next trusted key
            }
        }

        return false;
    }

    /// <summary>
    /// Verifies bundle text matches <paramref name="sha256Hex"/>, signature is valid for
    /// <c>claimedBundleVersion</c>, and that version is strictly newer than the installed bundle.
    /// </summary>
    public static bool TryAcceptUpdate(
        string bundleText,
        int claimedBundleVersion,
        string generatedAt,
        string sha256Hex,
        string signatureBase64,
        int currentBundleVersion,
        out IntelligenceBundle? bundle,
        string? keyId = null)
        => TryAcceptUpdate(bundleText, claimedBundleVersion, generatedAt, sha256Hex, signatureBase64,
            currentBundleVersion, out bundle, out _, keyId);

    /// <summary>
    /// Runs the checks cheapest first and stops at the first failure, leaving bundle null and
    /// setting a reason code with diagnostic values. Example: claimed 5 with current 5 fails at
    /// once as version_not_newer, before any hashing or parsing.
    /// </summary>
    public static bool TryAcceptUpdate(
        string bundleText,
        int claimedBundleVersion,
        string generatedAt,
        string sha256Hex,
        string signatureBase64,
        int currentBundleVersion,
        out IntelligenceBundle? bundle,
        out string rejectReason,
        string? keyId = null)
    {
        bundle = null;
        rejectReason = string.Empty;

        if (claimedBundleVersion <= currentBundleVersion)
        {
            rejectReason = $"version_not_newer claimed={claimedBundleVersion} current={currentBundleVersion}";
            return false;
        }

        if (string.IsNullOrWhiteSpace(sha256Hex))
        {
            rejectReason = "missing_sha256";
            return false;
        }

        // The signature covers only the hash, so this comparison is what binds the signature to
        // this text; only text whose hash matches reaches the parser.
        var actualSha = ComputeSha256Hex(bundleText);
        var expectedSha = NormalizeSha256(sha256Hex);
        if (!string.Equals(actualSha, expectedSha, StringComparison.Ordinal))
        {
            // actualSha always has 64 characters but the supplied hash may be shorter, hence
            // Math.Min on the second slice.
            rejectReason = $"sha256_mismatch len={bundleText.Length} actual={actualSha[..12]}… expected={expectedSha[..Math.Min(12, expectedSha.Length)]}…";
            return false;
        }

        if (!TryVerify(claimedBundleVersion, generatedAt, sha256Hex, signatureBase64, keyId))
        {
            // generatedAt can be null when it comes from an envelope; it becomes empty text
            // because CanonicalPayload trims it.
            rejectReason = $"signature_fail key_id={keyId ?? "(none)"} generated_at={generatedAt ?? "(null)"} payload={CanonicalPayload(claimedBundleVersion, generatedAt ?? "", sha256Hex)}";
            return false;
        }

        try
        {
            // Any exception from parsing, not only JSON errors, becomes a bundle_parse rejection.
            bundle = IntelligenceBundleSerializer.Deserialize(bundleText);
        }
        catch (Exception ex)
        {
            bundle = null;
            rejectReason = "bundle_parse: " + ex.Message;
            return false;
        }

        // Only the claimed version was signed, so the JSON's own version must equal it; once
        // equal, the next check repeats the claimed-versus-current test on the parsed value.
        if (bundle.BundleVersion != claimedBundleVersion)
        {
            rejectReason = $"bundle_version_mismatch json={bundle.BundleVersion} claimed={claimedBundleVersion}";
            return false;
        }

        if (bundle.BundleVersion <= currentBundleVersion)
        {
            rejectReason = $"json_version_not_newer json={bundle.BundleVersion} current={currentBundleVersion}";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adapts a parsed envelope to TryAcceptUpdate. With requireNewer false the floor drops by one
    /// so an equal version passes: minBundleVersion 7 becomes current 6, and a bundle claiming 7 is
    /// accepted. Null GeneratedAt, Sha256 or Signature are passed through and end as missing_sha256
    /// or signature_fail rejections, not exceptions.
    /// </summary>
    public static bool TryAcceptEnvelope(
        IntelligenceSignedEnvelope envelope,
        int minBundleVersion,
        bool requireNewer,
        out IntelligenceBundle? bundle,
        out string rejectReason)
    {
        bundle = null;
        rejectReason = string.Empty;

        if (envelope == null || string.IsNullOrWhiteSpace(envelope.BundleText))
        {
            rejectReason = "missing_bundle";
            return false;
        }

        var minVersion = requireNewer
            ? minBundleVersion
            : minBundleVersion - 1;
        return TryAcceptUpdate(
            envelope.BundleText,
            envelope.BundleVersion,
            envelope.GeneratedAt!,
            envelope.Sha256!,
            envelope.Signature!,
            minVersion,
            out bundle,
            out rejectReason,
            envelope.KeyId);
    }

    /// <summary>Signs when an operator holds the private key.</summary>
    public static string Sign(
        int bundleVersion,
        string generatedAt,
        string sha256Hex,
        string privateKeyPem)
    {
        // Signs the same canonical payload with SHA-256 and PKCS#1 v1.5 padding, matching
        // TryVerify, and returns the Base64 text TryVerify takes as signatureBase64.
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        var payload = Encoding.UTF8.GetBytes(CanonicalPayload(bundleVersion, generatedAt, sha256Hex));
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem.AsSpan());
        var signature = rsa.SignData(
            payload,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        return Convert.ToBase64String(signature);
    }

    private static string NormalizeSha256(string sha256Hex)
        => sha256Hex.Trim().ToLowerInvariant();
}
