using System.Security.Cryptography;
using System.Text;
using Guardian.Core.Models;

namespace Guardian.Core.Licensing;

/// <summary>
/// Signed connection decisions. A decision is accepted only when its payload
/// is signed with one of the same trust roots as account licenses.
/// </summary>
public static class ConnectionDecisionCrypto
{
    /// <summary>
    /// The caller identity: the cleaned Remote ID when present, otherwise the
    /// cleaned remote endpoint IP.
    /// </summary>
    public static string CanonicalCaller(string? remoteId, string? ip)
    {
        var id = CleanRemoteId(remoteId);
        // A Remote ID takes priority even when an IP is supplied. An ID that cleans down to
        // nothing falls back to the IP.
        return id.Length > 0 ? id : CleanIp(ip);
    }

    /// <summary>
    /// Removes whitespace and control characters anywhere in the ID and lowercases it invariantly,
    /// so "Ab C\t1" becomes "abc1".
    /// </summary>
    public static string CleanRemoteId(string? remoteId)
    {
        if (string.IsNullOrEmpty(remoteId))
        {
            return "";
        }
        var text = new StringBuilder(remoteId.Length);
        foreach (var ch in remoteId)
        {
            if (!char.IsWhiteSpace(ch) && !char.IsControl(ch))
            {
                text.Append(char.ToLowerInvariant(ch));
            }
        }
        // Truncation happens after cleaning, so two IDs that share their first 100 visible
        // characters map to the same caller.
        if (text.Length > 100)
        {
            text.Length = 100;
        }
        return text.ToString();
    }

    public static string CleanIp(string? ip)
    {
        var text = (ip ?? "").Trim().ToLowerInvariant();
        if (text.StartsWith("::ffff:", StringComparison.Ordinal))
        {
            text = text["::ffff:".Length..];
        }
        return text;
    }

    /// <summary>
    /// Canonical payload: "decision-v1|requestId|deviceId|caller|status|always".
    /// The caller is part of the signed payload so a stored decision cannot be
    /// replayed against a different caller.
    /// </summary>
    public static string Canonical(string requestId, string deviceId, string caller, string status, bool always) =>
        string.Join('|',
            "decision-v1",
            (requestId ?? "").Trim(),
            (deviceId ?? "").Trim(),
            CleanRemoteId(caller),
            (status ?? "").Trim().ToLowerInvariant(),
            always ? "1" : "0");

    /// <summary>
    /// Accepts only when requestId, deviceId, caller, status and always all match the signed values
    /// exactly.
    /// </summary>
    public static bool TryVerify(string requestId, string deviceId, string caller, string status, bool always, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        // Canonical cleans the caller again, so the signer must apply the same cleaning or
        // verification fails.
        var data = Encoding.UTF8.GetBytes(Canonical(requestId, deviceId, caller, status, always));
        foreach (var pem in LicenseLeaseCrypto.EnumerateTrustedPublicKeys())
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                // The first trusted key that verifies accepts the decision. Import errors and
                // other crypto errors move on to the next key.
                if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
            }
        }
        return false;
    }
}
