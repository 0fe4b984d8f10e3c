/*
 * Matches alert indicators, each a type and value pair, against an observed host, URL, phone
 * number, email address, file name or free text, and reads indicator lists from several JSON
 * shapes. TryMatch lower-cases the indicator type and sends it to one comparison helper.
 * FindMatches runs TryMatch over a list, and HasBlockingEvidence checks whether any match has a
 * type that may block on its own; email and file matches may not. AlertIndicatorsJsonConverter
 * turns null, flat arrays, "type:value" strings, objects with an entries array, or per-type
 * buckets into one flat array, and writes a flat array of objects back. Both classes share the
 * type constants, so a new type needs a case in both TryMatch and IsKnownType.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Intelligence;

/// <summary>
/// Deterministic matching for central alert indicators (exact indicator semantics).
/// </summary>
public static partial class AlertIndicatorMatcher
{
    /// <summary>
    /// The constants are lower case because TryMatch and IsKnownType trim and lower-case their
    /// input before comparing, so " Host " and "HOST" both select TypeHost.
    /// </summary>
    public const string TypeHost = "host";
    public const string TypeUrl = "url";
    public const string TypePhone = "phone";
    public const string TypeEmail = "email";
    public const string TypeFile = "file";
    public const string TypePhrase = "phrase";

    /// <summary>
    /// Compares case-insensitively, so only email and file give true. Null and every other string
    /// give false, which means an unknown type counts as able to block in HasBlockingEvidence.
    /// </summary>
    public static bool MustNotBlockAlone(string? type) =>
        string.Equals(type, TypeEmail, StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, TypeFile, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both sides go through NormalizeHost and are then compared ordinally, so "Example.COM."
    /// equals "example.com". There is no subdomain or wildcard expansion: "*.example.com" matches
    /// only the literal "*.example.com", never "a.example.com".
    /// </summary>
    public static bool HostMatchesExactly(string? observedHost, string? indicatorValue)
    {
        if (string.IsNullOrWhiteSpace(observedHost) || string.IsNullOrWhiteSpace(indicatorValue))
        {
            return false;
        }

        var left = NormalizeHost(observedHost);
        var right = NormalizeHost(indicatorValue);
        return left.Equals(right, StringComparison.Ordinal);
    }

    /// <summary>
    /// Trimmed, case-insensitive text equality is tried first. Only if that fails are both sides
    /// compared as absolute URIs. Neither path does prefix or substring matching, so an extra path
    /// segment or query string prevents a match.
    /// </summary>
    public static bool UrlMatches(string? observedUrl, string? indicatorValue)
    {
        if (string.IsNullOrWhiteSpace(observedUrl) || string.IsNullOrWhiteSpace(indicatorValue))
        {
            return false;
        }

        var left = observedUrl.Trim();
        var right = indicatorValue.Trim();
        if (left.Equals(right, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both strings must parse as absolute URIs. Relative or malformed input on either side can
        // match only through the text comparison above.
        return Uri.TryCreate(left, UriKind.Absolute, out var a)
               && Uri.TryCreate(right, UriKind.Absolute, out var b)
               && a.Equals(b);
    }

    public static bool TryMatch(
        AlertIndicator indicator,
        string? host = null,
        string? url = null,
        string? phone = null,
        string? email = null,
        string? fileName = null,
        string? phraseHaystack = null)
    {
        // A null indicator, or one with a blank type or value, never matches, so empty parsed
        // entries cannot match every input.
        if (indicator is null || string.IsNullOrWhiteSpace(indicator.Type) || string.IsNullOrWhiteSpace(indicator.Value))
        {
            return false;
        }

        // A phone indicator matches three ways: its digits equal the digits of the phone argument,
        // or its digits appear inside the digits of phraseHaystack or of url. For example,
        // indicator "+1 (555) 123-4567" reduces to "15551234567", which is contained in the digits
        // of the text "call 1-555-123-4567". Unknown types fall to false.
        return indicator.Type.Trim().ToLowerInvariant() switch
        {
            TypeHost => HostMatchesExactly(host, indicator.Value),
            TypeUrl => UrlMatches(url, indicator.Value),
            TypePhone => PhonesEqual(phone, indicator.Value) || PhoneInHaystack(phraseHaystack, indicator.Value) || PhoneInHaystack(url, indicator.Value),
            TypeEmail => EmailsEqual(email, indicator.Value),
            TypeFile => FilesEqual(fileName, indicator.Value),
            TypePhrase => PhraseContained(phraseHaystack, indicator.Value),
            _ => false
        };
    }

    /// <summary>
    /// Results keep the input order, and duplicate indicators are kept. A null list gives an empty
    /// array. The list is created only on the first match, so a call with no matches allocates
    /// nothing.
    /// </summary>
    public static IReadOnlyList<AlertIndicator> FindMatches(
        IEnumerable<AlertIndicator> indicators,
        string? host = null,
        string? url = null,
        string? phone = null,
        string? email = null,
        string? fileName = null,
        string? phraseHaystack = null)
    {
        if (indicators is null)
        {
            return Array.Empty<AlertIndicator>();
        }

        List<AlertIndicator>? matches = null;
        foreach (var indicator in indicators)
        {
            if (!TryMatch(indicator, host, url, phone, email, fileName, phraseHaystack))
            {
                continue;
            }

            matches ??= [];
            matches.Add(indicator);
        }

        return matches ?? (IReadOnlyList<AlertIndicator>)Array.Empty<AlertIndicator>();
    }

    /// <summary>
    /// Returns true when any match is of a type other than email or file, and false for an empty
    /// sequence. A null sequence throws, as Enumerable.Any does.
    /// </summary>
    public static bool HasBlockingEvidence(IEnumerable<AlertIndicator> matches) =>
        matches.Any(m => !MustNotBlockAlone(m.Type));

    /// <summary>
    /// Trims the value, removes every trailing dot and lower-cases it. Wildcard patterns are
    /// returned at this point because they would not parse as a host. Other values are parsed
    /// behind an http scheme, and IdnHost gives the ASCII (punycode) form, so a Unicode host equals
    /// its xn-- spelling. Anything after the host is dropped: "example.com:8080/path" becomes
    /// "example.com". If parsing fails, the trimmed text is used.
    /// </summary>
    private static string NormalizeHost(string value)
    {
        var trimmed = value.Trim().TrimEnd('.').ToLowerInvariant();
        if (trimmed.StartsWith("*.", StringComparison.Ordinal))
        {
            return trimmed;
        }

        if (Uri.TryCreate($"http://{trimmed}", UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.IdnHost))
        {
            return uri.IdnHost.ToLowerInvariant();
        }

        return trimmed;
    }

    /// <summary>
    /// Only ASCII digits are compared, so "555-1234" equals "(555) 1234". A country prefix makes
    /// the strings differ: "+15551234567" does not equal "5551234567".
    /// </summary>
    private static bool PhonesEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        return DigitsOnly(left).Equals(DigitsOnly(right), StringComparison.Ordinal);
    }

    private static bool PhoneInHaystack(string? haystack, string indicator)
    {
        if (string.IsNullOrWhiteSpace(haystack))
        {
            return false;
        }

        var digits = DigitsOnly(indicator);
        // An indicator with fewer than seven digits never matches by containment, because a short
        // digit run would turn up inside many unrelated numbers.
        if (digits.Length < 7)
        {
            return false;
        }

        // All digits in the haystack are joined together before searching, so digits from separate
        // numbers can combine: "12 345 6789" becomes "123456789".
        return DigitsOnly(haystack).Contains(digits, StringComparison.Ordinal);
    }

    /// <summary>
    /// char.IsAsciiDigit keeps only 0-9, so full-width and other Unicode digits are removed.
    /// </summary>
    private static string DigitsOnly(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Exact equality after trimming, ignoring case; a domain or part of an address does not match
    /// a full address.
    /// </summary>
    private static bool EmailsEqual(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left)
        && !string.IsNullOrWhiteSpace(right)
        && left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the final path component is compared, so "C:\tmp\invoice.exe" matches the indicator
    /// "invoice.exe" on Windows, whatever the directory.
    /// </summary>
    private static bool FilesEqual(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left)
        && !string.IsNullOrWhiteSpace(right)
        && Path.GetFileName(left.Trim()).Equals(Path.GetFileName(right.Trim()), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is a case-insensitive substring test. Only the needle is trimmed, so surrounding spaces
    /// in the indicator do not stop a match.
    /// </summary>
    private static bool PhraseContained(string? haystack, string needle) =>
        !string.IsNullOrWhiteSpace(haystack)
        && !string.IsNullOrWhiteSpace(needle)
        && haystack.Contains(needle.Trim(), StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Accepts empty arrays, legacy JSON arrays, object buckets, or flat arrays of typed objects.
/// </summary>
public sealed class AlertIndicatorsJsonConverter : JsonConverter<IReadOnlyList<AlertIndicator>>
{
    /// <summary>
    /// A JSON null gives an empty list. Any other value is loaded whole into a JsonDocument and
    /// passed to Parse, so a shape Parse does not recognise gives an empty list rather than an
    /// exception.
    /// </summary>
    public override IReadOnlyList<AlertIndicator> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            reader.Read();
            return Array.Empty<AlertIndicator>();
        }

        using var document = JsonDocument.ParseValue(ref reader);
        return Parse(document.RootElement);
    }

    /// <summary>
    /// Writes the flat array of objects that Parse's array branch reads back. Type and value are
    /// always written; label and notes are left out when blank.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, IReadOnlyList<AlertIndicator> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var indicator in value)
        {
            writer.WriteStartObject();
            writer.WriteString("type", indicator.Type);
            writer.WriteString("value", indicator.Value);
            if (!string.IsNullOrWhiteSpace(indicator.Label))
            {
                writer.WriteString("label", indicator.Label);
            }

            if (!string.IsNullOrWhiteSpace(indicator.Notes))
            {
                writer.WriteString("notes", indicator.Notes);
            }

            writer.WriteEndObject();
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Accepts three shapes: an object with an "entries" array, whose elements go through TryAdd;
    /// any other object, whose properties named after a known type are treated as buckets; and an
    /// array, whose elements go through TryAdd. Every other kind gives an empty result. All shapes
    /// pass through the same final filter.
    /// </summary>
    public static IReadOnlyList<AlertIndicator> Parse(JsonElement root)
    {
        var list = new List<AlertIndicator>();

        if (root.ValueKind == JsonValueKind.Object)
        {
            // "entries" is looked up case-insensitively. If it is present but not an array, the
            // object is read as buckets instead.
            if (TryGetPropertyIgnoreCase(root, "entries", out var entries)
                && entries.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in entries.EnumerateArray())
                {
                    TryAdd(list, el);
                }
            }
            else
            {
                // Example: {"host":["a.com","b.com"],"phone":"555"} gives two host indicators and
                // one phone indicator. Properties with unknown names are skipped. Type keeps the
                // property's own casing, such as "Host", because matching lower-cases it later.
                foreach (var prop in root.EnumerateObject())
                {
                    if (!IsKnownType(prop.Name))
                    {
                        continue;
                    }
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var el in prop.Value.EnumerateArray())
                        {
                            if (el.ValueKind == JsonValueKind.String)
                            {
                                // A string inside a bucket always takes the bucket name as its
                                // type. It is not split on "type:" as TryAdd would split it, so
                                // "url:x" under "phrase" stays a phrase.
                                list.Add(new AlertIndicator
                                {
                                    Type = prop.Name,
                                    Value = el.GetString() ?? ""
                                });
                            }
                            else
                            {
                                TryAdd(list, el, prop.Name);
                            }
                        }
                    }
                    else if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        list.Add(new AlertIndicator
                        {
                            Type = prop.Name,
                            Value = prop.Value.GetString() ?? ""
                        });
                    }
                }
            }
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in root.EnumerateArray())
            {
                TryAdd(list, el);
            }
        }

        // Drops entries with an unknown type or a blank value, such as empty strings from buckets,
        // and returns the result as an array.
        return list
            .Where(i => IsKnownType(i.Type) && !string.IsNullOrWhiteSpace(i.Value))
            .ToArray();
    }

    /// <summary>
    /// Tries an exact lookup first, then a case-insensitive scan where the first matching property
    /// in document order wins.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement value)
    {
        if (root.TryGetProperty(name, out value))
        {
            return true;
        }

        foreach (var prop in root.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }

    private static void TryAdd(List<AlertIndicator> list, JsonElement el, string? defaultType = null)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString() ?? "";
            var split = raw.Split(':', 2, StringSplitOptions.None);
            if (split.Length == 2 && IsKnownType(split[0]))
            {
                list.Add(new AlertIndicator { Type = split[0].Trim(), Value = split[1].Trim() });
            }
            else if (!string.IsNullOrWhiteSpace(defaultType))
            {
                list.Add(new AlertIndicator { Type = defaultType, Value = raw });
            }
            return;
        }

        if (el.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Type comes from the first of type, kind or indicator_type, then the default. Value comes
        // from the first present property in the list below. Non-string JSON is kept as its text,
        // so "value": 5551234 gives "5551234".
        var type = ReadString(el, "type")
                   ?? ReadString(el, "kind")
                   ?? ReadString(el, "indicator_type")
                   ?? defaultType
                   ?? "";
        var value = ReadString(el, "value")
                    ?? ReadString(el, "host")
                    ?? ReadString(el, "url")
                    ?? ReadString(el, "phone")
                    ?? ReadString(el, "email")
                    ?? ReadString(el, "file")
                    ?? ReadString(el, "phrase")
                    ?? ReadString(el, "text")
                    ?? "";

        // If either part is blank, the first property whose name is a known type and whose value
        // is a string replaces both. For example, {"label":"x","host":"a.com"} has no type field,
        // so the host property supplies type "host".
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(type))
        {
            foreach (var prop in el.EnumerateObject())
            {
                if (IsKnownType(prop.Name) && prop.Value.ValueKind == JsonValueKind.String)
                {
                    type = prop.Name;
                    value = prop.Value.GetString() ?? "";
                    break;
                }
            }
        }

        // Entries are dropped when the type is still unknown or the value is blank. "notes" takes
        // priority over "note".
        if (!IsKnownType(type) || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        list.Add(new AlertIndicator
        {
            Type = type,
            Value = value,
            Label = ReadString(el, "label"),
            Notes = ReadString(el, "notes") ?? ReadString(el, "note")
        });
    }

    /// <summary>
    /// Returns null only when the property is absent. Strings come back as their content; any other
    /// kind comes back as its JSON text from JsonElement.ToString.
    /// </summary>
    private static string? ReadString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v))
        {
            var found = false;
            foreach (var prop in el.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    v = prop.Value;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return null;
            }
        }

        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    /// <summary>
    /// Trims and lower-cases, then checks against the six matcher constants. This list must stay in
    /// step with the switch in TryMatch.
    /// </summary>
    private static bool IsKnownType(string? type)
    {
        if (type is null)
        {
            return false;
        }

        return type.Trim().ToLowerInvariant() switch
        {
            AlertIndicatorMatcher.TypeHost or AlertIndicatorMatcher.TypeUrl
                or AlertIndicatorMatcher.TypePhone or AlertIndicatorMatcher.TypeEmail
                or AlertIndicatorMatcher.TypeFile or AlertIndicatorMatcher.TypePhrase => true,
            _ => false
        };
    }
}
