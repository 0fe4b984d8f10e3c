/*
 * Combines known-catalog and generic remote-session observations. Merge keeps every known
 * observation and appends each generic one unless a VerifiedStrong known observation matches it
 * under SameContext, which compares process id and, when both are known, start time.
 * WithoutCatalogProcessesPromotedAsUnknown is a separate filter keyed only by representative
 * process id.
 */
using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Merges known-catalog and generic detection results without losing evidence breadth.
/// </summary>
public static class RemoteSessionObservationDedupe
{
    /// <summary>
    /// Merges known-catalog observations with candidates from other sources. A candidate is
    /// suppressed only when a verified known observation describes the same process.
    /// </summary>
    public static IReadOnlyList<RemoteSessionObservation> Merge(
        IReadOnlyList<RemoteSessionObservation> known,
        IReadOnlyList<RemoteSessionObservation> generic)
    {
        var merged = new List<RemoteSessionObservation>(known);
        // Only VerifiedStrong known rows can suppress a candidate; weaker known rows are kept but
        // hide nothing.
        var suppressive = known.Where(o => o.IdentityLevel == IdentityLevel.VerifiedStrong).ToList();

        foreach (var candidate in generic)
        {
            if (!suppressive.Any(v => SameContext(v, candidate)))
            {
                merged.Add(candidate);
            }
        }

        return merged;
    }

    /// <summary>
    /// Removes generic unknown-remote-session rows whose representative process is among the
    /// verified catalog process ids.
    /// </summary>
    public static IReadOnlyList<RemoteSessionObservation> WithoutCatalogProcessesPromotedAsUnknown(
        IReadOnlyList<RemoteSessionObservation> generic,
        IReadOnlySet<int> verifiedCatalogProcessIds)
    {
        // An empty id set filters nothing, so the input list is returned as is.
        if (verifiedCatalogProcessIds.Count == 0)
        {
            return generic;
        }

        var filtered = new List<RemoteSessionObservation>(generic.Count);
        foreach (var observation in generic)
        {
            // A row is dropped only if it is an unknown-remote-session row whose representative
            // process id is in the set; rows without a representative process are kept.
            if (string.Equals(
                    observation.Evidence.ToolId,
                    "unknown-remote-session",
                    StringComparison.OrdinalIgnoreCase)
                && observation.RepresentativeProcess?.ProcessId is { } pid
                && verifiedCatalogProcessIds.Contains(pid))
            {
                continue;
            }

            filtered.Add(observation);
        }

        return filtered;
    }

    public static bool SameContext(RemoteSessionObservation known, RemoteSessionObservation generic)
    {
        // Generic WTS rows never match, so Merge always keeps them.
        if (string.Equals(generic.DetectionRule, "WTS_REMOTE_ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The pid comes from the representative process, or else the first intervention target; a
        // missing or differing pid means no match.
        var knownPid = known.RepresentativeProcess?.ProcessId
            ?? known.InterventionTargets.FirstOrDefault()?.ProcessId;
        var genericPid = generic.RepresentativeProcess?.ProcessId
            ?? generic.InterventionTargets.FirstOrDefault()?.ProcessId;

        if (knownPid is not int k || genericPid is not int g || k != g)
        {
            return false;
        }

        var knownStart = known.RepresentativeProcess?.CreationTime
            ?? known.InterventionTargets.FirstOrDefault()?.CreationTime;
        var genericStart = generic.RepresentativeProcess?.CreationTime
            ?? generic.InterventionTargets.FirstOrDefault()?.CreationTime;

        // Start times decide only when both are known. For example, pid 400 on both sides with one
        // start time null still matches.
        if (knownStart is not null && genericStart is not null && knownStart != genericStart)
        {
            return false;
        }

        return true;
    }
}
