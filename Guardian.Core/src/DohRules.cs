/*
 * Builds a plan from listed resolver addresses: all of them, trimmed, deduplicated and ordinally
 * sorted, plus the subset that is not in ownResolvers.
 */
namespace Guardian.Core;

public static class DohRules
{
public sealed record Plan(IReadOnlyList<string> EncryptedOnly, IReadOnlyList<string> AllTraffic)
{
    public string Signature => string.Join(",", EncryptedOnly) + "|" + string.Join(",", AllTraffic);
}

public static Plan Make(IEnumerable<string> listed, IEnumerable<string> ownResolvers)
{
    // Sorting and deduplicating make Signature identical for the same set of addresses, whatever
    // their input order or repeats.
    var all = listed.Select(s => s.Trim()).Where(s => s.Length > 0)
        .Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
    var own = new HashSet<string>(ownResolvers.Select(s => s.Trim()), StringComparer.Ordinal);
    var allTraffic = all.Where(ip => !own.Contains(ip)).ToList();
    return new Plan(all, allTraffic);
}
}
