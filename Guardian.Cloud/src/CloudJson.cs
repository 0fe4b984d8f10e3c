/*
 * Holds the single serializer configuration for cloud DTOs, plus helpers that write JSON through a
 * temporary file and read a file only when a path check allows it. Writers and readers share
 * Options, so property names and enum text round-trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Guardian.Core.Updates;

namespace Guardian.Cloud;

/// <summary>
/// Shared JSON formatting for cloud contract envelopes and DTOs. String-based
/// enums, camelCase properties, and indented output.
/// </summary>
public static class CloudJson
{
    /// <summary>
    /// Enums are written as camelCase strings, but integer values are still accepted on read. Null
    /// properties are left out of the output, and property names match case-insensitively when
    /// reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// A JSON null literal throws here instead of returning null.
    /// </summary>
    public static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options)
           ?? throw new InvalidOperationException($"Deserialized null for {typeof(T).Name}.");

    public static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The value is written to a ".tmp" sibling and then moved over the target, so the target
        // file holds either its previous content or the complete new text.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, Serialize(value), cancellationToken).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    public static async Task<T?> TryReadAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        // Returns null when ProgramDataAcl.CanLoad rejects the path. Unlike Deserialize, a JSON
        // null literal also comes back as null here rather than throwing.
        if (!ProgramDataAcl.CanLoad(path)) return null;
        return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), Options);
    }
}
