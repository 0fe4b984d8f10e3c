/*
 * Reads and writes intelligence bundles as JSON with one shared option set, and loads the built-in
 * baseline from an embedded resource. Deserialization first tries a normal pass; if that throws
 * JsonException it retries with the alert-indicator property removed, then parses that property on
 * its own through AlertIndicatorsJsonConverter.Parse, so a failure confined to that section can
 * still yield a bundle.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Intelligence;

public static class IntelligenceBundleSerializer
{
    /// <summary>
    /// camelCase names, case-insensitive reading, enums as camelCase strings with integers still
    /// accepted, and nulls omitted when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
            new AlertIndicatorsJsonConverter(),
        },
    };

    public static IntelligenceBundle Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<IntelligenceBundle>(json, Options)
                   ?? throw new InvalidOperationException("Intelligence bundle deserialized to null.");
        }
        catch (JsonException)
        {
            // Text that is not valid JSON throws again here and propagates to the caller.
            using var document = JsonDocument.Parse(json);
            using var sanitized = new MemoryStream();
            using (var writer = new Utf8JsonWriter(sanitized))
            {
                writer.WriteStartObject();
                // Copies every top-level property except either spelling of the indicators key,
                // matched ignoring case; EnumerateObject requires the root to be an object.
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (!string.Equals(property.Name, "alertIndicators", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(property.Name, "alert_indicators", StringComparison.OrdinalIgnoreCase))
                    {
                        property.WriteTo(writer);
                    }
                }

                writer.WriteEndObject();
            }

            var bundle = JsonSerializer.Deserialize<IntelligenceBundle>(
                System.Text.Encoding.UTF8.GetString(sanitized.ToArray()),
                Options)
                ?? throw new InvalidOperationException("Intelligence bundle deserialized to null.");

            // These lookups are exact-case, trying camelCase before snake_case; when one matches,
            // a new bundle copies the listed fields and substitutes the separately parsed
            // indicators.
            return document.RootElement.TryGetProperty("alertIndicators", out var indicatorsElement)
                   || document.RootElement.TryGetProperty("alert_indicators", out indicatorsElement)
                ? new IntelligenceBundle
                {
                    SchemaVersion = bundle.SchemaVersion,
                    BundleVersion = bundle.BundleVersion,
                    GeneratedAt = bundle.GeneratedAt,
                    BaseBundleVersion = bundle.BaseBundleVersion,
                    RemoteTools = bundle.RemoteTools,
                    DomainCategories = bundle.DomainCategories,
                    AlertIndicators = AlertIndicatorsJsonConverter.Parse(indicatorsElement),
                    Risk = bundle.Risk,
                    FeatureFlags = bundle.FeatureFlags,
                }
                : bundle;
        }
    }

    public static string Serialize(IntelligenceBundle bundle)
        => JsonSerializer.Serialize(bundle, Options);

    /// <summary>
    /// The baseline goes through the same Deserialize path and so gets the same fallback; a missing
    /// resource throws InvalidOperationException.
    /// </summary>
    public static IntelligenceBundle LoadBaseline()
    {
        var assembly = typeof(IntelligenceBundleSerializer).Assembly;
        const string resourceName = "Guardian.Core.Intelligence.baseline-intelligence.json";
        using var stream = assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"Missing embedded resource: {resourceName}");
        using var reader = new StreamReader(stream);
        return Deserialize(reader.ReadToEnd());
    }
}
