using System.Security.Cryptography;
using NSec.Cryptography;

namespace Guardian.Core;

// Verifies an Ed25519 signature. Thin wrapper over NSec, which does the
// public-key import and marshalling for us.
//
// Public key and signature are raw bytes (32 and 64 bytes respectively),
// or the same base64-encoded.
public static class Ed25519Verifier
{
    public static bool Verify(byte[] data, byte[] signature, byte[] publicKeyRaw)
    {
        try
        {
            // Wrong lengths fail here before NSec is called.
            if (publicKeyRaw.Length != 32 || signature.Length != 64) return false;

            var algorithm = SignatureAlgorithm.Ed25519;
            var key = PublicKey.Import(algorithm, publicKeyRaw,
                KeyBlobFormat.RawPublicKey);
            return algorithm.Verify(key, data, signature);
        }
        catch
        {
            // A malformed key or signature must simply fail to verify,
            // never throw out of the caller's hot path.
            return false;
        }
    }

    /// <summary>
    /// Invalid base64 throws FormatException; it is caught, and the method returns false.
    /// </summary>
    public static bool Verify(byte[] data, string signatureB64, string publicKeyB64)
    {
        try
        {
            return Verify(data, Convert.FromBase64String(signatureB64),
                Convert.FromBase64String(publicKeyB64));
        }
        catch
        {
            return false;
        }
    }

    // Lowercase hex SHA-256 of the bytes exactly as read.
    public static string Sha256Hex(byte[] data)
    {
        // Lowercase so it can be compared as a string with lowercase published hashes.
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }
}
