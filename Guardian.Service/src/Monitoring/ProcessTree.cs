/*
 * Computes sets of related process IDs from one snapshot of parent/child links.
 * CollectDescendantPids does a breadth-first walk down from seed PIDs. CollectSessionPeerPids
 * builds on it: it also climbs from each session PID through ancestors that belong to the same
 * tool and pulls in those ancestors' whole subtrees. Both methods only read their inputs and
 * return a new set.
 */
using Guardian.Service.Monitoring;


namespace Guardian.Service.Monitoring;


/// <summary>
/// Pure helpers over observed process parent/child relationships.
/// </summary>
internal static class ProcessTree
{
    /// <summary>
    /// Returns the session PIDs, all their descendants and, for each session PID, the subtrees of
    /// up to six consecutive ancestors listed in sameToolPids. Example: if session PID 10 has
    /// parent 5 in sameToolPids, and 5 has children 10 and 11, the result holds 10, 5, 11 and their
    /// descendants.
    /// </summary>
    public static HashSet<int> CollectSessionPeerPids(
        IReadOnlyList<ObservedProcess> processes,
        IEnumerable<int> sessionPids,
        IReadOnlySet<int> sameToolPids)
    {
        var seeds = sessionPids.ToHashSet();
        var result = CollectDescendantPids(processes, seeds);
        if (seeds.Count == 0 || processes.Count == 0)
        {
            return result;
        }

        // When a PID appears more than once in the snapshot, only its first entry is kept.
        var byPid = processes.GroupBy(static p => p.ProcessId).ToDictionary(static g => g.Key, static g => g.First());
        foreach (var sessionPid in seeds)
        {
            if (!byPid.TryGetValue(sessionPid, out var sp))
            {
                continue;
            }

            var parent = sp.ParentProcessId;
            // The climb stops at the first parent that is null, not same-tool or absent from the
            // snapshot. The cap of six also ends the climb when parent links loop.
            for (var depth = 0; depth < 6; depth++)
            {
                if (parent is not { } ppid || !sameToolPids.Contains(ppid) || !byPid.TryGetValue(ppid, out var pp))
                {
                    break;
                }

                result.UnionWith(CollectDescendantPids(processes, new[] { ppid }));
                sp = pp;
                parent = sp.ParentProcessId;
            }
        }

        return result;
    }

    /// <summary>
    /// Seed PIDs are always returned, even if the snapshot does not contain them. A seed with no
    /// children adds nothing else.
    /// </summary>
    public static HashSet<int> CollectDescendantPids(IReadOnlyList<ObservedProcess> processes, IEnumerable<int> seedPids)
    {
        var result = seedPids.ToHashSet();
        if (result.Count == 0 || processes.Count == 0)
        {
            return result;
        }

        // Builds a parent-to-children index. Processes with a null parent can still appear as
        // children of others, but are never looked up as a child under any parent.
        var childrenByParent = processes
            .Where(static p => p.ParentProcessId is not null)
            .GroupBy(static p => p.ParentProcessId!.Value)
            .ToDictionary(static g => g.Key, static g => g.Select(static c => c.ProcessId).ToList());

        var queue = new Queue<int>(result);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!childrenByParent.TryGetValue(current, out var kids))
            {
                continue;
            }

            foreach (var child in kids)
            {
                // Add returns false for a PID that is already in the set, so each PID is queued at
                // most once. This also ends the walk if parent links form a cycle.
                if (result.Add(child))
                {
                    queue.Enqueue(child);
                }
            }
        }

        return result;
    }
}
