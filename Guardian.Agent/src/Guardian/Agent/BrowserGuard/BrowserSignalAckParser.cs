/*
 * Turns the payload of a browser_signal_ack IPC response into a BrowserSignalAck. It returns null
 * when the envelope is missing, the payload is null or undefined, or its JSON is malformed.
 */
using System.Text.Json;
using Guardian.Core.Ipc;

namespace Guardian.Agent.BrowserGuard;

/// <summary>Parses the browser_signal_ack IPC response payload.</summary>
public static class BrowserSignalAckParser
{
    public static BrowserSignalAck? Parse(IpcEnvelope? response)
    {
        if (response is null || response.Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(response.Payload.GetRawText());
            JsonElement root = document.RootElement;
            // Each flag is true only for a JSON true literal; a missing property, the string
            // "true" or 1 all read as false.
            bool ok = root.TryGetProperty("ok", out JsonElement okProperty) &&
                      okProperty.ValueKind == JsonValueKind.True;
            bool softBlock = root.TryGetProperty("softBlock", out JsonElement softProperty) &&
                             softProperty.ValueKind == JsonValueKind.True;
            bool scareware = root.TryGetProperty("scareware", out JsonElement scareProperty) &&
                             scareProperty.ValueKind == JsonValueKind.True;
            bool financial = root.TryGetProperty("financial", out JsonElement financialProperty) &&
                             financialProperty.ValueKind == JsonValueKind.True;
            bool scanAll = root.TryGetProperty("scanAllWindows", out JsonElement scanAllProperty) &&
                           scanAllProperty.ValueKind == JsonValueKind.True;
            string? category = null;
            if (root.TryGetProperty("category", out JsonElement categoryProperty) &&
                categoryProperty.ValueKind == JsonValueKind.String)
            {
                category = categoryProperty.GetString();
            }

            // Null when the property is absent or not an array. An array with no usable items
            // gives an empty list; non-string and empty items are skipped, while whitespace-only
            // ones are kept. BrowserGuardLoop keeps its current phrases for both null and empty,
            // and ApplyPhrases drops whitespace-only entries.
            IReadOnlyList<string>? phrases = null;
            if (root.TryGetProperty("scarewarePhrases", out JsonElement phrasesProperty) &&
                phrasesProperty.ValueKind == JsonValueKind.Array)
            {
                List<string> parsed = new();
                foreach (JsonElement item in phrasesProperty.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        string? phrase = item.GetString();
                        if (!string.IsNullOrEmpty(phrase))
                        {
                            parsed.Add(phrase);
                        }
                    }
                }

                phrases = parsed;
            }

            return new BrowserSignalAck(ok, softBlock, scareware, financial, category, scanAll, phrases);
        }
        catch (JsonException)
        {
            // Malformed JSON gives null, the same as a missing payload, so the loop skips the
            // window without changing state.
            return null;
        }
    }
}
