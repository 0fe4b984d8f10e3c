/*
 * Holds the signature metadata and bundle text that IntelligenceBundleCrypto.TryAcceptEnvelope
 * checks, and parses them leniently from JSON. TryParse accepts alternative spellings for each
 * key, requires a non-blank string signature and non-blank bundle text, and leaves other fields
 * null or zero when absent. A second class holds serializer options for writing envelopes.
 */
using System.Text.Json;

namespace Guardian.Core.Intelligence;

public sealed class IntelligenceSignedEnvelope
{
    public int BundleVersion { get; set; }

    public string? GeneratedAt { get; set; }

    public string? Sha256 { get; set; }

    public string? Signature { get; set; }

    public string? KeyId { get; set; }

    /// <summary>
    /// Never null after construction; TryParse returns true only once it is non-blank.
    /// </summary>
    public string BundleText { get; set; } = string.Empty;

    public static IntelligenceSignedEnvelope FromParts(
        int bundleVersion,
        string? generatedAt,
        string? sha256,
        string? signature,
        string bundleText,
        string? keyId = null)
        => new()
        {
            BundleVersion = bundleVersion,
            GeneratedAt = generatedAt,
            Sha256 = sha256,
            Signature = signature,
            KeyId = keyId,
            BundleText = bundleText,
        };

    /// <summary>
    /// envelope is assigned even on failure, so callers get an empty instance rather than null;
    /// false means invalid JSON, a non-object root, or a missing signature or bundle text.
    /// </summary>
    public static bool TryParse(string json, out IntelligenceSignedEnvelope envelope)
    {
        envelope = new IntelligenceSignedEnvelope();
        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            // JsonElement property lookup is case-sensitive, so each spelling is tried in turn; a
            // signature that is not a JSON string counts as missing.
            if (!TryString(root, "signature", out var signature) && !TryString(root, "Signature", out signature))
                return false;

            if (string.IsNullOrWhiteSpace(signature))
                return false;

            var version = 0;
            // Only a JSON number that fits in an int is taken; a string such as "5" or a missing
            // key leaves the version at 0.
            if (root.TryGetProperty("bundleVersion", out var versionElement) && versionElement.ValueKind == JsonValueKind.Number && versionElement.TryGetInt32(out var v))
                version = v;
            else if (root.TryGetProperty("bundle_version", out versionElement) && versionElement.ValueKind == JsonValueKind.Number && versionElement.TryGetInt32(out v))
                version = v;

            // A blank first spelling falls back to the second, so an empty generatedAt does not
            // hide a filled generated_at.
            TryString(root, "generatedAt", out var generatedAt);
            if (string.IsNullOrWhiteSpace(generatedAt))
                TryString(root, "generated_at", out generatedAt);

            TryString(root, "sha256", out var sha256);
            if (string.IsNullOrWhiteSpace(sha256))
                TryString(root, "Sha256", out sha256);

            TryString(root, "keyId", out var keyId);
            if (string.IsNullOrWhiteSpace(keyId))
                TryString(root, "key_id", out keyId);

            string? bundleText = null;
            if (TryString(root, "bundleText", out var bundleRaw)
                || TryString(root, "bundle_text", out bundleRaw))
            {
                bundleText = bundleRaw;
            }
            else if (root.TryGetProperty("bundle", out var bundleElement))
            {
                // A bundle embedded as a JSON object is kept as its original raw text rather than
                // being reserialized, because the SHA-256 check hashes this exact string.
                bundleText = bundleElement.ValueKind == JsonValueKind.String
                    ? bundleElement.GetString()
                    : bundleElement.GetRawText();
            }

            if (string.IsNullOrWhiteSpace(bundleText))
                return false;

            envelope = FromParts(version, generatedAt, sha256, signature, bundleText, keyId);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false for a missing property and for a non-string one alike, leaving value null.
    /// </summary>
    private static bool TryString(JsonElement root, string name, out string? value)
    {
        value = null;
        if (!root.TryGetProperty(name, out var element))
            return false;

        if (element.ValueKind != JsonValueKind.String)
            return false;

        value = element.GetString();
        return true;
    }
}

/// <summary>
/// Same naming, casing and null-omission settings as the bundle serializer, without its enum and
/// indicator converters.
/// </summary>
public static class IntelligenceSignedEnvelopeJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
