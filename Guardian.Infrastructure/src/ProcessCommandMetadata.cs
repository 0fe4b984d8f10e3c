/*
 * Reduces a process command line to metadata with the text withheld: its length and SHA-256, plus,
 * for a PowerShell host started with an encoded command, facts about that encoded argument.
 * Inspect checks the size and the host name, splits the line with Tokenize, then walks the leading
 * switches until it reaches -encodedcommand or -enc, or any token outside its allowed lists.
 * Neither the raw command line nor the decoded script is put in the returned dictionary.
 */
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
namespace Guardian.Infrastructure;
public static class ProcessCommandMetadata
{
    public static Dictionary<string, string> Inspect(string image, string commandLine)
    {
        // The raw text is replaced before any check, so every return path hands back the
        // placeholder; null or whitespace input reports "unavailable".
        var meta = new Dictionary<string, string> { ["commandLine"] = "[arguments withheld]", ["commandLineStatus"] = string.IsNullOrWhiteSpace(commandLine) ? "unavailable" : "arguments_withheld" };
        if (string.IsNullOrWhiteSpace(commandLine)) return meta;
        meta["commandLineLength"] = commandLine.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Lines over 32,768 characters keep only their length, with no hash.
        if (commandLine.Length > 32_768) { meta["commandLineStatus"] = "over_limit_withheld"; return meta; }
        meta["commandLineSha256"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(commandLine))).ToLowerInvariant();
        // FileName keeps the lowercase last path segment, so an image path ending in
        // \PowerShell.exe yields "powershell.exe".
        var host = FileName(image); if (host is not "powershell.exe" and not "pwsh.exe") return meta;
        // At least three tokens are needed: the executable, the switch and its value.
        var tokens = Tokenize(commandLine); if (tokens is null || tokens.Count < 3) return meta; var exe = FileName(tokens[0]); if (exe is not ("powershell.exe" or "powershell" or "pwsh.exe" or "pwsh")) return meta;
        for (var i = 1; i < tokens.Count; i++)
        {
            var token = tokens[i].ToLowerInvariant();
            // Only these two spellings count, matched case-insensitively; any other abbreviation
            // is absent from the allowed lists below and ends the scan.
            if (token is "-encodedcommand" or "-enc")
            {
                if (i + 1 >= tokens.Count) return meta; var encoded = tokens[i+1];
                // The Base64 text must contain no whitespace, be 4 to 32,768 characters long and
                // have a length that is a multiple of 4; a 6-character value fails because 6 % 4 =
                // 2.
                if (encoded.Length < 4 || encoded.Length > 32_768 || encoded.Length % 4 != 0 || encoded.Any(char.IsWhiteSpace)) return meta;
                byte[]? bytes; try { bytes = Convert.FromBase64String(encoded); } catch (FormatException) { return meta; }
                // UTF-16LE needs an even, nonzero byte count, and the strict decoder rejects
                // invalid sequences; GetCharCount checks the bytes without building a string. The
                // hash covers the decoded bytes, not the Base64 text, and the finally block zeroes
                // the buffer on every exit.
                try { if (bytes.Length < 2 || bytes.Length % 2 != 0) return meta; try { if (new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true).GetCharCount(bytes) == 0) return meta; } catch (DecoderFallbackException) { return meta; } meta["encodedCommand"] = "valid_base64_utf16le"; meta["encodedCommandSwitch"] = token; meta["encodedCommandLength"] = encoded.Length.ToString(System.Globalization.CultureInfo.InvariantCulture); meta["encodedCommandSha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(); meta["commandLine"] = host + " " + token + " [encoded argument withheld]"; return meta; }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            var allowedSwitch = token is "-nop" or "-noprofile" or "-sta" or "-mta" or "-noni" or "-noninteractive" or "-nologo" or "-noexit";
            var allowedValueSwitch = token is "-ep" or "-executionpolicy" or "-w" or "-windowstyle" or "-wd" or "-workingdirectory" or "-inp" or "-inputformat" or "-o" or "-outputformat" or "-ex";
            // A value switch consumes the next token; a value switch with nothing after it ends
            // the scan.
            if (allowedValueSwitch) { if (++i >= tokens.Count) return meta; } else if (!allowedSwitch) return meta;
        }
        return meta;
    }
    private static string FileName(string value) => value.Replace('\\', '/').Split('/').Last().ToLowerInvariant();
    private static List<string>? Tokenize(string command)
    {
        var tokens = new List<string>(); var i = 0;
        while (i < command.Length)
        {
            while (i < command.Length && char.IsWhiteSpace(command[i])) i++;
            if (i == command.Length) break; var value = new StringBuilder(); var quoted = false;
            // A run of backslashes before a quote emits half of them; an odd run makes the quote
            // literal and an even run toggles quoting. For a\\\"b, the three backslashes give one
            // backslash and a literal quote, producing a\"b.
            while (i < command.Length && (quoted || !char.IsWhiteSpace(command[i]))) { var slashes = 0; while (i < command.Length && command[i] == '\\') { slashes++; i++; } if (i < command.Length && command[i] == '"') { value.Append('\\', slashes / 2); if (slashes % 2 == 1) value.Append('"'); else quoted = !quoted; i++; continue; } value.Append('\\', slashes); if (i < command.Length && (quoted || !char.IsWhiteSpace(command[i]))) value.Append(command[i++]); }
            // An unclosed quote, or a further token found once 256 are stored, rejects the whole
            // line.
            if (quoted || tokens.Count >= 256) return null; tokens.Add(value.ToString());
        }
        return tokens;
    }
}
