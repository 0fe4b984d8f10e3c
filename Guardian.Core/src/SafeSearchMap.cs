/*
 * Reads a host-to-address table into SafeSearchEntry records, one per usable line. Each entry
 * keeps the first IPv4 and first IPv6 address on its line. Lines that repeat a host are not
 * merged.
 */
using System.Net;
using System.Net.Sockets;

namespace Guardian.Core;

public sealed record SafeSearchEntry(string Host, IPAddress? V4, IPAddress? V6);

public static class SafeSearchMap
{
    // "<host> <v4> <v6>" per line, # comments, trailing dots trimmed.
    // A host with no parsable address at all is dropped.
    public static IReadOnlyList<SafeSearchEntry> Parse(string contents)
    {
        var entries = new List<SafeSearchEntry>();
        foreach (var raw in contents.Split('\n'))
        {
            var line = raw;
            var hashIndex = line.IndexOf('#');
            if (hashIndex >= 0) line = line[..hashIndex];

            // A null separator splits on any whitespace, which also drops the carriage return left
            // by CRLF line ends.
            var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                var host = tokens[0].Trim().TrimEnd('.').ToLowerInvariant();
                IPAddress? v4 = null, v6 = null;
                for (var i = 1; i < tokens.Length; i++)
                {
                    if (!IPAddress.TryParse(tokens[i], out var address)) continue;
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    { if (v4 == null) v4 = address; }
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    { if (v6 == null) v6 = address; }
                }
                if (host.Length > 0 && (v4 != null || v6 != null))
                    entries.Add(new SafeSearchEntry(host, v4, v6));
            }
        }
        return entries;
    }
}
