/*
 * Blocks network traffic for specific executables by adding Windows Firewall rules, and records in
 * a static map which rule names each caller-supplied key owns. TryHoldPaths normalizes and filters
 * the paths, then adds an inbound and an outbound block rule for each file through the firewall
 * COM policy and records the names it added. Release, ReleaseAll and ReleaseAbsent drop keys and
 * delete any rule that no remaining key still lists. Rules are installed only when the process
 * runs as LocalSystem on Windows. AllowInTests skips both the identity check and the firewall
 * calls, so the bookkeeping can run without touching the system.
 */
using System.Collections.Concurrent;
using System.Security.Principal;

namespace Guardian.Service.Intervention;

/// <summary>
/// Applies temporary Windows Firewall BLOCK rules by image path.
/// </summary>
internal static class FirewallAppHold
{
    /// <summary>
    /// When true, CanHold succeeds and TryHoldPaths records made-up rule names instead of calling
    /// the firewall.
    /// </summary>
    internal static bool AllowInTests { get; set; }

    /// <summary>Paths included by the most recent successful install (test harness / diagnostics).</summary>
    internal static IReadOnlyList<string> LastHeldPathsForTest { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// A rule name depends only on path and direction, so the same name can appear under several
    /// keys; keys compare case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> RulesByKey =
        new(StringComparer.OrdinalIgnoreCase);

    private const string RulePrefix = "QuasaRex Guardian hold ";

    /// <summary>Registers a firewall hold without touching the firewall (tests / diagnostics).</summary>
    internal static void InjectHoldForTest(string key, string[] ruleNames) => RulesByKey[key] = ruleNames;

    /// <summary>Whether the given enforcement key currently has a recorded firewall hold.</summary>
    internal static bool IsHeld(string key) => RulesByKey.ContainsKey(key);

    public static bool TryHoldPaths(string key, IEnumerable<string> paths)
    {
        if (!CanHold() || string.IsNullOrWhiteSpace(key))
            return false;

        // Paths are made absolute before deduplication so that relative and absolute spellings of
        // one file collapse into one entry; files that do not exist are dropped.
        var distinctPaths = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetFullPath(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(File.Exists)
            .ToList();
        if (distinctPaths.Count == 0)
            return false;

        if (AllowInTests)
        {
            LastHeldPathsForTest = distinctPaths;
            // Test mode records one made-up name per path rather than an in/out pair, and leaves
            // any rules from an earlier hold on the key in place.
            RulesByKey[key] = distinctPaths.Select(p => $"{RulePrefix}test {p}").ToArray();
            return true;
        }

        var added = new List<string>();
        foreach (var path in distinctPaths)
        {
            // A path counts as held if either direction succeeds; TryAddRule logs its own
            // failures.
            if (TryAddRule(path, inbound: true, out var inboundName))
                added.Add(inboundName);
            if (TryAddRule(path, inbound: false, out var outboundName))
                added.Add(outboundName);
        }

        // If no rule could be added, the key's earlier record stays as it was.
        if (added.Count == 0)
            return false;

        LastHeldPathsForTest = distinctPaths;
        // A second hold on the same key replaces the recorded rule names and removes earlier
        // rules that no key still holds.
        var previous = RulesByKey.TryGetValue(key, out var prior) ? prior : Array.Empty<string>();
        RulesByKey[key] = added.ToArray();
        foreach (var oldName in previous)
            if (!IsRuleInUse(oldName))
                TryRemoveRule(oldName);
        return true;
    }

    public static void Release(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return;
        // The key is removed before the in-use check, so rules it shared with other keys survive
        // and only rules it held alone are deleted.
        if (!RulesByKey.TryRemove(key, out var ruleNames))
            return;
        foreach (var ruleName in ruleNames)
            if (!IsRuleInUse(ruleName))
                TryRemoveRule(ruleName);
    }

    /// <summary>
    /// Scans every key's names linearly, once for each name being released.
    /// </summary>
    private static bool IsRuleInUse(string ruleName) =>
        RulesByKey.Values.Any(names => names.Contains(ruleName, StringComparer.OrdinalIgnoreCase));

    public static void ReleaseAll()
    {
        // The keys are copied first because Release removes entries from the dictionary during the
        // loop.
        foreach (var key in RulesByKey.Keys.ToList())
            Release(key);
    }

    /// <summary>Releases firewall rules for keys that are no longer enforced.</summary>
    public static void ReleaseAbsent(IEnumerable<string> activeKeys)
    {
        var keep = activeKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in RulesByKey.Keys.Where(k => !keep.Contains(k)).ToList())
            Release(key);
    }

    private static bool CanHold()
    {
        if (AllowInTests)
            return true;
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Only the LocalSystem account passes; any other account, including administrators,
            // gets false.
            return identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
        }
        catch (Exception ex)
        {
            Guardian.Core.Diagnostics.GuardianDiag.Warning(ex, "Firewall hold could not confirm the process is LocalSystem");
            return false;
        }
    }

    /// <summary>
    /// Adds a block rule via HNetCfg.FwPolicy2 (built into Windows) — no netsh.exe subprocess.
    /// </summary>
    private static bool TryAddRule(string path, bool inbound, out string name)
    {
        // The name is deterministic: the first 16 hex characters of a SHA-256 over the UTF-16 path
        // string. The same path string therefore always yields the same in/out names, and holding
        // it again replaces its rules rather than adding more.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.Unicode.GetBytes(path))).Substring(0, 16);
        name = RulePrefix + (inbound ? "in " : "out ") + hash;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            var ruleType = Type.GetTypeFromProgID("HNetCfg.FwRule");
            // Returns false when the firewall COM classes are not registered on the machine.
            if (policyType is null || ruleType is null)
                return false;
            dynamic policy = Activator.CreateInstance(policyType)!;
            dynamic rule = Activator.CreateInstance(ruleType)!;

            rule.Name = name;
            rule.Description = "QuasaRex Guardian connection hold";
            rule.ApplicationName = path;
            const int NET_FW_ACTION_BLOCK = 0;
            const int NET_FW_RULE_DIR_IN = 1;
            const int NET_FW_RULE_DIR_OUT = 2;
            rule.Action = NET_FW_ACTION_BLOCK;
            rule.Direction = inbound ? NET_FW_RULE_DIR_IN : NET_FW_RULE_DIR_OUT;
            rule.Enabled = true;
            rule.Profiles = int.MaxValue; // all profiles (Domain | Private | Public | Any)
            const int NET_FW_IP_PROTOCOL_ANY = 256;
            rule.Protocol = NET_FW_IP_PROTOCOL_ANY;

            // Any existing rule with this name is removed first so that re-adding does not stack a
            // second rule under it; the error when none exists is ignored.
            try { policy.Rules.Remove(name); } catch { /* not present */ }
            policy.Rules.Add(rule);
            return true;
        }
        catch (Exception ex)
        {
            Guardian.Core.Diagnostics.GuardianDiag.Warning(ex, "Firewall hold could not add rule " + name + " for " + path);
            return false;
        }
    }

    private static void TryRemoveRule(string name)
    {
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (policyType is null)
                return;
            dynamic policy = Activator.CreateInstance(policyType)!;
            // Failures are logged and swallowed, so the key stays released even if the rule is
            // still in the firewall.
            policy.Rules.Remove(name);
        }
        catch (Exception ex)
        {
            Guardian.Core.Diagnostics.GuardianDiag.Warning(ex, "Firewall hold could not remove rule " + name);
        }
    }
}
