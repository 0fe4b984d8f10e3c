using System.Text;

namespace Guardian.Core;

/// <summary>In-browser reporting of a blocked site: the blocked-page
/// (<c>/.guardian/report</c>, from any browser) or the extension
/// (<c>chrome-extension://&lt;id&gt;</c>). Trust is the request's Origin —
/// forms and JS cannot set an Origin naming loopback or the extension, so
/// an Origin match proves the real page's action. Pure (no I/O).</summary>
public static class SiteReportGate
{
    public const string Path = "/.guardian/report";
    public const int MaxBody = 2048;

    /// <summary>Endpoint serving the filter lists, released only to the
    /// extension (see AllowsBlocklist).</summary>
    public const string BlocklistPath = "/.guardian/blocklist";

    public sealed record Request(string Method, string Target,
        Dictionary<string, string> Headers, string Body);

    public sealed record Accepted(string Site, string Source, string Note);

    public static Request? Parse(string raw) {
        // Only the header block up to the first blank line is split; everything after those four
        // bytes is kept as the body, including more than Content-Length promises.
        int end = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        var lines = raw[..end].Split("\r\n");
        var first = lines[0].Split(' ');
        // A request line needs at least a method and a target; the version token is not checked.
        if (first.Length < 2) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1)) {
            int colon = line.IndexOf(':');
            // A line with no colon, or one starting with a colon, is skipped; a repeated header
            // keeps its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return new(first[0], first[1], headers, raw[(end + 4)..]);
    }

    /// <summary>
    /// A missing, non-numeric or negative length gives 0 and anything above MaxBody gives 2048, so
    /// a reader never waits for more than 2 KB.
    /// </summary>
    public static int ContentLength(Request r) =>
        r.Headers.TryGetValue("Content-Length", out var l) && int.TryParse(l, out var n)
            ? Math.Clamp(n, 0, MaxBody) : 0;

    public static bool IsReport(Request r) =>
        r.Method == "POST" && r.Target == Path;

    /// <summary>Named lookup over an urlencoded form body; the first
    /// occurrence of a name wins.</summary>
    public static Dictionary<string, string> ParseForm(string body) {
        var form = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty pairs from "a=1&&b=2" are dropped; a name with no '=' maps to an empty value.
        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            int eq = pair.IndexOf('=');
            string k = Decode(eq < 0 ? pair : pair[..eq]),
                   v = eq < 0 ? "" : Decode(pair[(eq + 1)..]);
            // TryAdd keeps the first value, so "note=a&note=b" gives "a".
            form.TryAdd(k, v);
        }
        return form;
    }

    private static string Decode(string s) {
        // '+' is turned into a space before unescaping, so a literal plus must arrive as %2B.
        try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
        catch { return ""; } // undecodable escapes yield an empty string
    }

    /// <summary>Reporter note: control characters become spaces, capped at 400 chars.</summary>
    public static string CleanNote(string note) {
        var sb = new StringBuilder();
        foreach (char c in note) sb.Append(char.IsControl(c) ? ' ' : c);
        string t = sb.ToString().Trim();
        // Trimming happens before the cap, so leading spaces do not use up the 400 characters.
        return t.Length <= 400 ? t : t[..400];
    }

    // ---- the filter-list download ----

    public static bool IsBlocklistRequest(Request r) =>
        r.Method == "GET" && r.Target == BlocklistPath;

    /// <summary>Releases the list only to the one extension by its
    /// chrome-extension Origin — forms cannot forge that, and plain browsing
    /// carries no Origin. Unset id serves no one.</summary>
    public static bool AllowsBlocklist(Request r, string extensionId) =>
        IsBlocklistRequest(r) && !string.IsNullOrEmpty(extensionId) &&
        r.Headers.TryGetValue("Origin", out var o) && o == "chrome-extension://" + extensionId;

    /// <summary>Blocked-page POST: Origin <c>scheme://Host</c>, where Host is
    /// the SNI name or else the Host header; the domain is normalized from
    /// that Host, never taken from the form. Extension POST: Origin
    /// <c>chrome-extension://&lt;id&gt;</c> and a normalizable form domain.
    /// Anything else yields null.</summary>
    public static Accepted? Decide(Request r, string scheme, string? sniHost, string extensionId) {
        if (!IsReport(r)) return null;
        if (!r.Headers.TryGetValue("Origin", out var origin) || string.IsNullOrEmpty(origin)) return null;
        // A port is dropped, so "Example.com:443" compares as "example.com"; a present SNI name
        // wins even when it differs from the Host header.
        string host = (sniHost ?? (r.Headers.TryGetValue("Host", out var h) ? h : ""))
            .Split(':')[0].Trim().ToLowerInvariant();
        var form = ParseForm(r.Body);
        string note = CleanNote(form.GetValueOrDefault("note", ""));
        // The blocked-page path is tried first, and its domain comes only from the host, so a form
        // "domain" field is ignored there.
        if (host.Length > 0 && origin == scheme + "://" + host) {
            var norm = DomainNormalizer.NormalizeUserEntry(host);
            return norm is null ? null : new(norm, "block-page", note);
        }
        if (!string.IsNullOrEmpty(extensionId) &&
            origin == "chrome-extension://" + extensionId) {
            var norm = DomainNormalizer.NormalizeUserEntry(form.GetValueOrDefault("domain", ""));
            return norm is null ? null : new(norm, "extension", note);
        }
        return null;
    }
}
