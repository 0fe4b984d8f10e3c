using System.Net;

namespace Guardian.Core;

/// <summary>
/// The name servers an adapter had before they were changed.
///
/// - V4 and V6 both empty = the adapter was automatic (see WasAutomatic)
/// - otherwise            = the addresses it was set to
/// </summary>
public sealed record DnsOriginal(
    string Id,
    string? Name,
    IReadOnlyList<string> V4,
    IReadOnlyList<string> V6)
{
public bool WasAutomatic => V4.Count == 0 && V6.Count == 0;
}

public static class DnsOriginals
{
public static List<DnsOriginal> Parse(string text)
{
    var list = new List<DnsOriginal>();
    foreach (var line in text.Split('\n'))
    {
        // Each line is Id, Name, IPv4 list, IPv6 list, tab-separated; a trailing CR from CRLF
        // files is dropped first. Lines with fewer than two fields or a blank Id are skipped.
        var p = line.TrimEnd('\r').Split('\t');
        if (p.Length < 2 || p[0].Trim().Length == 0) continue;
        list.Add(new DnsOriginal(
            p[0].Trim(), p[1],
            p.Length > 2 ? Servers(p[2]) : Array.Empty<string>(),
            p.Length > 3 ? Servers(p[3]) : Array.Empty<string>()));
    }
    return list;
}

/// <summary>
/// Writes the same tab layout Parse reads, one adapter per line. An automatic adapter gets two
/// empty address fields and reads back with WasAutomatic true.
/// </summary>
public static string Format(IEnumerable<DnsOriginal> items) =>
    string.Concat(items.Select(o =>
        $"{o.Id}\t{o.Name}\t{string.Join(",", o.V4)}\t{string.Join(",", o.V6)}\n"));

// Keep only valid addresses that are not our own (loopback) — a corrupt or
// hand-edited value must not become a name server we then programme.
public static List<string> Servers(string value)
{
    var list = new List<string>();
    if (string.IsNullOrWhiteSpace(value)) return list;
    foreach (var part in value.Split(new[] { ',', ' ', ';', '\0' }, StringSplitOptions.RemoveEmptyEntries))
    {
        if (!IPAddress.TryParse(part.Trim(), out var ip)) continue;
        if (IsOurs(ip)) continue;
        // Stores the parsed address text, so duplicates are caught after normalisation and not by
        // the raw spelling.
        var normalised = ip.ToString();
        if (!list.Contains(normalised)) list.Add(normalised);
    }
    return list;
}

public static bool IsOurs(IPAddress ip) => IPAddress.IsLoopback(ip);
}
