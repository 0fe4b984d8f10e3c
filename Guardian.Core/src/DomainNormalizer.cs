using System.Text.RegularExpressions;

namespace Guardian.Core;

public static partial class DomainNormalizer
{
    /// <summary>
    /// Starts and ends with a letter or digit; dots and hyphens are allowed only inside.
    /// Underscores and non-ASCII letters are rejected.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9]([a-z0-9.-]*[a-z0-9])?$")]
    private static partial Regex DomainShape();

    // Reduce a typed URL or raw entry to a bare hostname, or null if it
    // cannot be one: lowercase, trim, strip comments and URL wrapping,
    // drop "www.", cut at / : ?, then require a dot and a conservative
    // character set.
    public static string? NormalizeUserEntry(string raw)
    {
        var s = raw.Trim().ToLowerInvariant();

        // Comments are cut before the scheme is stripped, so "example.com/#x" becomes
        // "example.com/".
        var hash = s.IndexOf('#');
        if (hash >= 0) s = s[..hash];
        s = s.Trim();

        foreach (var scheme in new[] { "https://", "http://" })
            if (s.StartsWith(scheme)) { s = s[scheme.Length..]; break; }

        if (s.StartsWith("www.")) s = s[4..];

        // Port, path and query are all cut, e.g. "a.com:8080/x?y" gives "a.com".
        var cut = s.IndexOfAny(new[] { '/', ':', '?' });
        if (cut >= 0) s = s[..cut];

        // A single label such as "localhost" returns null.
        if (!s.Contains('.')) return null;
        if (!DomainShape().IsMatch(s)) return null;
        return s;
    }

    // Pull the hostname out of a hosts-file line, normalising it the same
    // way a list entry is normalised (lowercased, "www." prefix stripped).
    public static string? NormalizeHostsLine(string line)
    {
        var hash = line.IndexOf('#');
        if (hash >= 0) line = line[..hash];
        line = line.Replace("\r", "");

        string host = "";
        // The first token that is not an address is the host. Tokens after it, such as extra
        // aliases, are ignored.
        foreach (var tok in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // This catches only dotted-quad IPv4 and "::1". Any other IPv6 address is taken as the
            // host, then fails the shape check, so the line gives null.
            if (IsIPv4(tok) || tok == "::1" || tok == "0.0.0.0") continue;
            host = tok;
            break;
        }
        if (host.Length == 0) return null;

        host = host.ToLowerInvariant();
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (host.StartsWith(scheme))
            {
                host = host[scheme.Length..];
                break;
            }
        }
        if (host.StartsWith("www.")) host = host[4..];

        var cut = host.IndexOfAny(new[] { '/', ':', '?' });
        if (cut >= 0) host = host[..cut];

        if (!host.Contains('.')) return null;
        if (!DomainShape().IsMatch(host)) return null;
        return host;
    }

    public static IEnumerable<string> NormalizeHostsLines(IEnumerable<string> lines)
    {
        foreach (var l in lines)
        {
            var h = NormalizeHostsLine(l);
            if (h is not null) yield return h;
        }
    }

    private static bool IsIPv4(string s)
    {
        var parts = s.Split('.');
        if (parts.Length != 4) return false;
        foreach (var p in parts)
        {
            if (p.Length == 0 || p.Length > 3) return false;
            foreach (var c in p) if (c is < '0' or > '9') return false;
        }
        return true;
    }
}
