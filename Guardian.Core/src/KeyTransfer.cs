using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Guardian.Core;

/// <summary>
/// Account-free key transfer between two devices through a relay. The requesting
/// device publishes a P-256 public key, the other device seals a secret to it,
/// and the relay only ever passes the request and the sealed box across.
///
/// The sealing format is:
///
///   ECDH P-256: read the requester's X9.63 public key from base64, generate an
///     ephemeral key of the same curve, derive a shared secret, run it through
///     HKDF-SHA256 with salt = the UTF-8 bytes of "guardian-key-transfer-v1" and
///     info = the UTF-8 bytes of the request identifier, and the 32 bytes that
///     come out are the AES-256 key the box is sealed under.
///   The box is base64 of [nonce(12) | ciphertext | tag(16)], AES-256-GCM,
///     placed in the JSON {"v":1, "epk":<ephemeral key, base64>, "box":...},
///     written with the keys in alphabetical order; and the whole thing is
///     base64 once more, which is the string that goes over the line.
/// </summary>
public static class KeyTransfer
{
    public sealed record KeyPair(string PublicKey, string PrivateKey);

    /// <summary>
    /// A key transfer that couldn't go ahead: a key or box wasn't in the
    /// expected form.
    /// </summary>
    public sealed class Failure(string message) : Exception(message) { }

    /// <summary>
    /// This salt is part of the sealing format on both ends. Changing it leaves every box sealed
    /// under the old value unopenable.
    /// </summary>
    private static readonly byte[] HkdfSalt = "guardian-key-transfer-v1"u8.ToArray();

    // Explicit, not Default: Default escapes for a web page (apostrophes to
    // \u0027) and the output must stay byte for byte as written.
    private static readonly JsonSerializerOptions RelaxedJson = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>A fresh P-256 exchange key: the public half as base64 X9.63, the private half as base64 PKCS#8.</summary>
    public static KeyPair MakeKeyPair()
    {
        // The key is only needed for its two exports, so it is disposed at once.
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new KeyPair(
            Convert.ToBase64String(X963(key.ExportParameters(includePrivateParameters: false).Q)),
            Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
    }

    /// <summary>
    /// Seal a plaintext to the requester's public key. The
    /// request identifier goes into the key derivation as info, so a sealed box
    /// answers only the request it was made for and can't be lifted across to
    /// another.
    /// </summary>
    public static string Seal(string plaintext, string publicKey, string requestId)
    {
        // The key arrives as a raw X9.63 point; it's checked by hand so a bad one
        // fails as a Failure rather than a cryptographic exception.
        using var requester = PublicFromX963(FromB64(publicKey, "public key"));

        // A fresh ephemeral key per seal gives every box its own AES key, even for the same
        // requester and request.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var key = DeriveKey(ephemeral, requester, requestId);

        // The 12-byte nonce and 16-byte tag fix the offsets that Open splits the box at.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // GCM ciphertext is always the same length as the plaintext.
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(key, 16))
        {
            gcm.Encrypt(nonce, plain, cipher, tag);
        }

        var box = Convert.ToBase64String([.. nonce, .. cipher, .. tag]);
        var epk = Convert.ToBase64String(X963(ephemeral.ExportParameters(false).Q));

        // A SortedDictionary writes the keys in alphabetical order (box, epk, v), which the format
        // requires.
        var envelope = new SortedDictionary<string, object?>
        {
            ["box"] = box,
            ["epk"] = epk,
            ["v"] = 1,
        };
        var json = JsonSerializer.Serialize(envelope, RelaxedJson);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Open a sealed box with the private half of the pair kept on the
    /// requesting device, against the same request identifier the seal was made
    /// under. Throws Failure if the box isn't in the expected form; a box that
    /// won't decrypt (a wrong device, a corrupted reply, or the wrong request)
    /// fails in the decryption itself.
    /// </summary>
    public static string Open(string privateKey, string sealedBox, string requestId)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(FromB64(sealedBox, "sealed key"));
            // Clone because the document is disposed at the end of the using block while root is
            // used after it.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new Failure("That key wasn't in the expected form.");
        }

        if (
            root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("v", out var version)
            || version.ValueKind != JsonValueKind.Number
            || version.GetInt32() != 1
            || !root.TryGetProperty("epk", out var epkEl)
            || epkEl.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("box", out var boxEl)
            || boxEl.ValueKind != JsonValueKind.String
        )
        {
            throw new Failure("That key wasn't in the expected form.");
        }

        var epk = FromB64(epkEl.GetString()!, "one-time key");
        var box = FromB64(boxEl.GetString()!, "box");
        // The box must carry at least one ciphertext byte beyond the 12-byte nonce and 16-byte
        // tag.
        if (box.Length <= 12 + 16)
        {
            throw new Failure("That key wasn't in the expected form.");
        }

        // No curve is given here; the imported PKCS#8 key supplies it.
        using var mine = ECDiffieHellman.Create();
        mine.ImportPkcs8PrivateKey(FromB64(privateKey, "private key"), out _);
        using var theirs = PublicFromX963(epk);

        var key = DeriveKey(mine, theirs, requestId);
        var plain = new byte[box.Length - 28];
        using var gcm = new AesGcm(key, 16);
        // For a 60-byte box: nonce is bytes 0..11, ciphertext 12..43 (32 bytes), tag 44..59. A
        // wrong key, request or tag throws a CryptographicException here, not a Failure.
        gcm.Decrypt(box.AsSpan(0, 12), box.AsSpan(12, box.Length - 28), box.AsSpan(box.Length - 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// The key requests a relay's pull reply carried: the request identifier,
    /// the requester's public key and a label for the device, with everything
    /// off-shape dropped. At most the first five are read.
    /// </summary>
    public static IReadOnlyList<(string Id, string PublicKey, string Label)> RequestsFrom(string pullReply)
    {
        var requests = new List<(string, string, string)>();
        try
        {
            using var doc = JsonDocument.Parse(pullReply);
            var root = doc.RootElement;
            if (!root.TryGetProperty("key_requests", out var reqs) || reqs.ValueKind != JsonValueKind.Array)
            {
                return requests;
            }

            // Only the first five entries are examined, skipped ones included, so a long array
            // costs no more work.
            foreach (var r in reqs.EnumerateArray().Take(5))
            {
                if (r.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A missing or non-string id or key becomes "", which fails its pattern below, so
                // the entry is dropped. A missing label falls back to "A device".
                var id = r.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.String ? idElement.GetString() : "";
                var publicKey = r.TryGetProperty("public_key", out var keyElement) && keyElement.ValueKind == JsonValueKind.String ? keyElement.GetString() : "";
                var label = r.TryGetProperty("label", out var labelElement) && labelElement.ValueKind == JsonValueKind.String ? labelElement.GetString() : "A device";
                if (id is not null && RequestId.IsMatch(id) && publicKey is not null && PublicKeyShape.IsMatch(publicKey))
                {
                    requests.Add((id, publicKey, label!));
                }
            }
        }
        catch (JsonException) { }

        return requests;
    }

    /// <summary>
    /// Lowercase hex only: a 16 to 128 character box identifier, a colon, then exactly 64
    /// characters of password.
    /// </summary>
    private static readonly Regex Line = new(@"^([0-9a-f]{16,128}):([0-9a-f]{64})$", RegexOptions.CultureInvariant);
    private static readonly Regex RequestId = new(@"^[0-9a-fA-F-]{8,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A 65-byte X9.63 key is 88 base64 characters (87 plus one "="), inside this 80 to 120 range.
    /// </summary>
    private static readonly Regex PublicKeyShape = new(@"^[A-Za-z0-9+/]{80,120}={0,2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// An opened line split into its box identifier and password, or null if it
    /// isn't in that form.
    /// </summary>
    public static (string Box, string Password)? ParseLine(string plaintext)
    {
        // Trim so a trailing newline or space after the opened text still matches.
        var match = Line.Match(plaintext.Trim());
        if (!match.Success)
        {
            return null;
        }

        return (match.Groups[1].Value, match.Groups[2].Value);
    }

    /// <summary>
    /// The raw ECDH shared secret, fed through HKDF-SHA256 with the request
    /// identifier as info.
    /// </summary>
    private static byte[] DeriveKey(ECDiffieHellman mine, ECDiffieHellman theirs, string requestId)
    {
        // Both sides reach the same raw secret. HKDF stretches it to 32 bytes for AES-256 and
        // binds it to the request.
        var shared = mine.DeriveRawSecretAgreement(theirs.PublicKey);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, HkdfSalt, Encoding.UTF8.GetBytes(requestId));
    }

    /// <summary>Read an uncompressed X9.63 point back as a public-only P-256 key.</summary>
    private static ECDiffieHellman PublicFromX963(byte[] x963)
    {
        // 65 = the 0x04 marker + 32 bytes of X + 32 bytes of Y. Any other marker or length is
        // rejected before import.
        if (x963.Length != 65 || x963[0] != 0x04)
        {
            throw new Failure("That key wasn't in the expected form.");
        }

        var dh = ECDiffieHellman.Create();
        try
        {
            dh.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x963[1..33], Y = x963[33..65] },
            });
        }
        catch (CryptographicException)
        {
            // The caller never receives this instance, so it is disposed here.
            dh.Dispose();
            throw new Failure("That key isn't a P-256 point.");
        }

        return dh;
    }

    /// <summary>One P-256 public key in uncompressed X9.63 form: the 0x04 marker, then X, then Y, X and Y fixed-width.</summary>
    private static byte[] X963(ECPoint q) => [0x04, .. Fixed(q.X!), .. Fixed(q.Y!)];

    /// <summary>
    /// Each coordinate becomes exactly 32 bytes. A 31-byte value gets one leading zero, and a
    /// longer one keeps its last 32 bytes.
    /// </summary>
    private static byte[] Fixed(byte[] b) => b.Length switch
    {
        32 => b,
        < 32 => [.. new byte[32 - b.Length], .. b],
        _ => b[^32..],
    };

    private static byte[] FromB64(string s, string what)
    {
        try
        {
            // Trim so whitespace or a newline around pasted text doesn't make the base64 invalid.
            return Convert.FromBase64String(s.Trim());
        }
        catch (FormatException)
        {
            throw new Failure("That " + what + " wasn't valid base64.");
        }
    }
}
