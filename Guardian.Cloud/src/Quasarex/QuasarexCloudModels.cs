/*
 * Records that map the snake_case JSON of two responses through JsonPropertyName: an app update
 * envelope holding one required update, and an intelligence envelope whose update may be absent.
 * The intelligence envelope's next_check_seconds is optional and defaults to null.
 */
using System.Text.Json.Serialization;

namespace Guardian.Cloud.Quasarex;

public sealed record QuasarexUpdateEnvelope(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("update")] QuasarexUpdate Update);

public sealed record QuasarexUpdate(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("published_at")] DateTimeOffset? PublishedAt);

public sealed record QuasarexIntelligenceEnvelope(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("update")] QuasarexIntelligenceUpdate? Update,
    [property: JsonPropertyName("next_check_seconds")] int? NextCheckSeconds = null);

/// <summary>
/// BundleText and BundleWasJsonString have no JsonPropertyName attribute, so their JSON names
/// follow the serializer's own naming. BundleWasJsonString defaults to false.
/// </summary>
public sealed record QuasarexIntelligenceUpdate(
    [property: JsonPropertyName("bundle_version")] int BundleVersion,
    [property: JsonPropertyName("generated_at")] string GeneratedAt,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("key_id")] string KeyId,
    string BundleText,
    bool BundleWasJsonString = false);
