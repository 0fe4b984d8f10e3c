/*
 * Derives a per-request proof as the lowercase hex SHA-256 of the secret's Hash, a colon and the
 * request id. Verify accepts only 64 lowercase hex characters, then compares through
 * PartnerSecret.ConstantTimeEquals.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Guardian.Core;

public static class RemovalProof
{
    public static string For(string digest, string requestId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(digest + ":" + requestId))).ToLowerInvariant();

    public static bool Verify(string proof, string requestId, PartnerSecret secret)
        => secret != null
           && !string.IsNullOrEmpty(requestId)
           && proof != null
           && Regex.IsMatch(proof, @"^[0-9a-f]{64}$")
           && PartnerSecret.ConstantTimeEquals(For(secret.Hash, requestId), proof);
}
