/*
 * Turns per-process observations into remote-session signals, each tagged Strong, Medium or Weak,
 * and decides from their counts whether to promote them into a detection. CollectProcessSignals
 * takes a process, its endpoints, its children and an observation time. It combines name and path
 * tokens, port lists, listener state, file freshness, signature state and high-risk children into
 * signals. Processes that classify as ordinary browsers, developer tools, Store apps, the signed
 * Remote Desktop client or ordinary platform activity do not get the peer signal unless the full
 * layered spawn pattern holds. ShouldPromote then counts the signals by strength, and
 * SelectNetworkDetectionRule names the rule to report.
 */
using Guardian.Core;
using Guardian.Core.Correlation;
using Guardian.Core.Models;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Corroborated remote-session detection. Do not promote on listeners alone;
/// require strong signals or layered medium/weak corroboration.
/// </summary>
public static class RemoteSessionSignalPromotion
{
    /// <summary>
    /// Materializes the sequence once so it is enumerated a single time; signals of any other
    /// strength are not counted.
    /// </summary>
    public static bool ShouldPromote(IEnumerable<RemoteSessionSignal> signals)
    {
        var list = signals as IList<RemoteSessionSignal> ?? signals.ToList();
        var strong = list.Count(s => s.Strength == RemoteSessionSignalStrength.Strong);
        var medium = list.Count(s => s.Strength == RemoteSessionSignalStrength.Medium);
        var weak = list.Count(s => s.Strength == RemoteSessionSignalStrength.Weak);
        return ShouldPromote(strong, medium, weak);
    }

    /// <summary>
    /// Weak signals alone never promote. For example, (0,2,0) and (0,1,2) promote, while (0,1,1)
    /// and (0,0,5) do not, so a lone listener (one weak) is never enough.
    /// </summary>
    public static bool ShouldPromote(int strongCount, int mediumCount, int weakCount)
    {
        return strongCount >= 1
               || mediumCount >= 2
               || (mediumCount >= 1 && weakCount >= 2);
    }

    /// <summary>
    /// Checked against every endpoint's local port, and against the remote port only for endpoints
    /// that are not listening.
    /// </summary>
    public static readonly HashSet<int> SuspiciousPorts = new()
    {
        3389, 5900, 5901, 5902, 5903, 5800, 5938, 7070, 6568, 4430, 8040, 5500,
    };

    /// <summary>
    /// Matched as plain substrings of the lowercased name and path, so "assist" also hits
    /// "assistant" and "support" hits any path containing that word.
    /// </summary>
    private static readonly string[] RemoteIshTokens =
    {
        "remote", "vnc", "rdp", "teamviewer", "anydesk", "screenconnect", "splashtop", "logmein", "supremo", "parsec",
        "nomachine", "bomgar", "beyondtrust", "dameware", "assist", "support", "helpdesk", "rescue", "ultravnc",
        "tightvnc", "realvnc", "tvnserver", "winvnc", "rustdesk", "chrome-remote", "remotedesktop",
    };

    public static bool IsRemoteIshNameOrPath(string processName, string path)
    {
        // The "|" separator keeps a token from matching across the name-to-path boundary; a null
        // path concatenates as empty.
        var haystack = (processName + "|" + path).ToLowerInvariant();
        return RemoteIshTokens.Any(t => haystack.Contains(t, StringComparison.Ordinal));
    }

    /// <summary>
    /// Zero and negative ports are rejected before the set lookup.
    /// </summary>
    public static bool IsSuspiciousPort(int port) =>
        port > 0 && SuspiciousPorts.Contains(port);

    /// <summary>
    /// Either a fresh image file or a recent process start is enough; a timestamp later than now
    /// gives a negative difference and also counts as recent.
    /// </summary>
    public static bool IsRecentlyIntroduced(ObservedProcess process, DateTimeOffset now)
    {
        if (IsRecentlyIntroducedBinary(process, now))
        {
            return true;
        }

        // Process start time counts only here; the signal logic calls IsRecentlyIntroducedBinary,
        // which ignores it.
        if (process.CreationTime is { } started && now - started <= RemoteToolMatcher.RecentlyIntroducedThreshold)
        {
            return true;
        }

        return false;
    }

    public static bool IsRecentlyIntroducedBinary(ObservedProcess process, DateTimeOffset now)
    {
        if (process.FileCreationTime is { } fileCreated && now - fileCreated <= RemoteToolMatcher.RecentlyIntroducedThreshold)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Requires both a non-blank Authenticode publisher and a path inside the WindowsApps
    /// directory.
    /// </summary>
    public static bool IsPackagedStoreApp(ObservedProcess process)
    {
        if (string.IsNullOrWhiteSpace(process.AuthenticodePublisher))
        {
            return false;
        }

        return TrustedInstallPath.ForThisPc().IsWindowsAppsDirectory(process.Path);
    }

    public static bool IsWindowsRemoteDesktopClient(ObservedProcess process)
    {
        // Prefers the process name and falls back to the last segment of the path only when the
        // name is blank.
        var name = FileName(process.ProcessName) ?? FileName(process.Path);
        if (!string.Equals(name, "mstsc.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // TrustedInstallPath cannot use name+path alone (can forge mstsc.exe in temp); Authenticode ties the process to a valid Microsoft signature, then we only accept mstsc.exe under those folders.
        if (!TrustedInstallPath.SignedBy(process.AuthenticodePublisher, "Microsoft"))
        {
            return false;
        }

        // Either system folder is accepted, so both the 64-bit and 32-bit client images qualify.
        var sys = TrustedInstallPath.ForThisPc();
        return TrustedInstallPath.IsUnder(process.Path, sys.System32)
               || TrustedInstallPath.IsUnder(process.Path, sys.SysWOW64);
    }

    private static readonly HashSet<string> OrdinaryInteractiveClients = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "msedgewebview2.exe", "firefox.exe", "brave.exe", "opera.exe", "chromium.exe", "iexplore.exe",
        "teams.exe", "ms-teams.exe", "discord.exe", "slack.exe", "electron.exe", "explorer.exe",
    };

    /// <summary>
    /// The name must be in the list and the path must contain a vendor install token, so chrome.exe
    /// run from a Downloads folder is not treated as ordinary.
    /// </summary>
    public static bool IsOrdinaryInteractiveClient(ObservedProcess process)
    {
        var name = FileName(process.ProcessName) ?? FileName(process.Path);
        if (string.IsNullOrWhiteSpace(name) || !OrdinaryInteractiveClients.Contains(name))
        {
            return false;
        }

        return HasOrdinaryInstallPath(process.Path);
    }

    private static readonly HashSet<string> BenignDeveloperApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "cursor.exe", "cursor agent.exe", "code.exe", "code - insiders.exe", "devenv.exe", "idea64.exe", "idea.exe",
        "rider64.exe", "clion64.exe", "phpstorm64.exe", "webstorm64.exe", "pycharm64.exe", "goland64.exe", "windsurf.exe",
        "trae.exe", "antigravity.exe", "windowsterminal.exe", "wt.exe", "openconsole.exe",
    };

    /// <summary>
    /// Cursor, Code, JetBrains, Windows Terminal, and the bundled CLI often spawn node.exe for
    /// local HTTP.
    /// </summary>
    public static bool IsBenignDeveloperWorkload(ObservedProcess process)
    {
        // A signed publisher is checked first, then the developer install path, and only then the
        // file name.
        if (string.IsNullOrWhiteSpace(process.AuthenticodePublisher))
        {
            return false;
        }

        if (!IsBenignDeveloperPath(process.Path))
        {
            return false;
        }

        // An unresolvable name becomes empty and fails the set lookup. node.exe passes only
        // because the publisher and path checks above already held.
        var fileName = FileName(process.ProcessName) ?? FileName(process.Path) ?? string.Empty;
        return BenignDeveloperApps.Contains(fileName)
               || fileName.Equals("node.exe", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBenignDeveloperPath(string path)
    {
        return TrustedInstallPath.ForThisPc().IsDeveloperInstall(path);
    }

    private static bool HasOrdinaryInstallPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Forward slashes are converted so the backslash-delimited tokens also match paths written
        // with "/".
        var normalized = path.Replace('/', '\\');
        return OrdinaryClientPathTokens.Any(t => normalized.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Most tokens are bounded by separators so they match whole directory names; the two explorer
    /// entries match the full image path.
    /// </summary>
    private static readonly string[] OrdinaryClientPathTokens =
    {
        "\\google\\chrome\\", "\\chromium\\", "\\microsoft\\edge\\", "\\edgewebview\\", "\\mozilla firefox\\",
        "\\bravesoftware\\", "\\brave-browser\\", "\\opera\\", "\\internet explorer\\",
        "\\windowsapps\\msteams\\", "\\discord\\", "\\slack\\", "\\windows\\explorer.exe", "\\windows\\system32\\explorer.exe",
    };

    /// <summary>
    /// The browser subset of OrdinaryInteractiveClients, used without any install-path check.
    /// </summary>
    private static readonly HashSet<string> BrowserFamily = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "msedgewebview2.exe", "firefox.exe", "brave.exe", "opera.exe", "chromium.exe", "iexplore.exe",
    };

    /// <summary>
    /// Unlike the other helpers, the name and the path are tested separately, so a renamed process
    /// whose image path ends in a browser executable still counts.
    /// </summary>
    public static bool IsBrowserFamily(ObservedProcess process)
    {
        var name = FileName(process.ProcessName) ?? string.Empty;
        if (BrowserFamily.Contains(name))
        {
            return true;
        }

        var pathName = FileName(process.Path) ?? string.Empty;
        return BrowserFamily.Contains(pathName);
    }

    public static bool IsUnsignedOrUnknownPublisher(ObservedProcess process)
    {
        // A case-insensitive substring test, so the default "Unknown" state and any state
        // containing these words count as unsigned.
        var state = process.SignatureState ?? string.Empty;
        if (state.Contains("Unsigned", StringComparison.OrdinalIgnoreCase)
            || state.Contains("Unknown", StringComparison.OrdinalIgnoreCase)
            || state.Contains("NotSigned", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Otherwise the process counts as unsigned only when both the Authenticode publisher and
        // the company name are blank.
        return string.IsNullOrWhiteSpace(process.AuthenticodePublisher)
               && string.IsNullOrWhiteSpace(process.CompanyName);
    }

    private static readonly HashSet<string> HighRiskShellHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "msiexec.exe",
    };

    /// <summary>
    /// Any one condition suffices, checked in order: a shell host, an installer-like name, a fresh
    /// binary in Temp or Downloads, or a browser launched by a non-browser parent.
    /// </summary>
    public static bool IsHighRiskRemoteChild(ObservedProcess child, ObservedProcess parent, DateTimeOffset observationTime)
    {
        var childName = FileName(child.ProcessName) ?? FileName(child.Path);
        if (childName is not null && HighRiskShellHosts.Contains(childName))
        {
            return true;
        }

        // Shell hosts were already handled above, and IsInstallerLikeName excludes them itself.
        if (childName is not null && IsInstallerLikeName(childName))
        {
            return true;
        }

        if (IsRecentlyIntroducedBinary(child, observationTime) && IsTempOrDownloadsPath(child.Path))
        {
            return true;
        }

        if (IsBrowserFamily(child) && !IsBrowserFamily(parent))
        {
            return true;
        }

        return false;
    }

    public static IReadOnlyList<RemoteSessionSignal> CollectProcessSignals(
        ObservedProcess process,
        IReadOnlyList<ObservedTcpEndpoint> processEndpoints,
        IReadOnlyList<ObservedProcess> children,
        DateTimeOffset observationTime)
    {
        var signals = new List<RemoteSessionSignal>();
        // Only usable session peers feed the peer signal and the endpoint condition of
        // layeredSpawn; the listener and port checks below read the unfiltered list.
        var endpoints = processEndpoints
            .Where(TcpPeerScopeClassifier.IsUsableSessionPeer)
            .ToList();

        // Freshness here depends on the file creation time alone, not on when the process started.
        var processFresh = IsRecentlyIntroducedBinary(process, observationTime);
        var highRiskChildren = children.Where(c => IsHighRiskRemoteChild(c, process, observationTime)).ToList();

        // UDP endpoints count as listening whatever their IsListening flag, but only when the peer
        // scope is non-loopback.
        var listeningEndpoints = processEndpoints
            .Where(e => (e.IsListening || string.Equals(e.Transport, "udp", StringComparison.OrdinalIgnoreCase))
                        && TcpPeerScopeClassifier.IsNonLoopbackPeer(e.PeerScope))
            .ToList();

        var nameOrPath = IsRemoteIshNameOrPath(process.ProcessName, process.Path);
        // A suspicious remote port matters only on connections that are not listening.
        var suspiciousPortMatch = processEndpoints.Any(e =>
            IsSuspiciousPort(e.LocalPort) || (!e.IsListening && IsSuspiciousPort(e.RemotePort)));

        // Unknown binaries in Temp / Downloads with unusual traffic are stronger than name alone.
        var suspiciousLocation = IsTempOrDownloadsPath(process.Path) && IsUnsignedOrUnknownPublisher(process);

        // Any one of the four hints supplies the corroboration that layeredSpawn needs.
        var corroboratedSuspicious = (nameOrPath || suspiciousPortMatch || listeningEndpoints.Count > 0 || suspiciousLocation);

        // Ordinary signed desktop clients establish HTTPS (Teams, browsers, etc.); peer+child alone is noise.
        // Benign IDE/build hosts with signed publisher also get a pass. Remote tools still rely on the stricter layered rule below.
        var skipExpectedHighVolumeClient = IsOrdinaryInteractiveClient(process)
                                            || IsBenignDeveloperWorkload(process)
                                            || IsPackagedStoreApp(process)
                                            || IsWindowsRemoteDesktopClient(process)
                                            || OrdinaryPlatformActivity.IsOrdinary(process.Path, process.CommandLine, process.AuthenticodePublisher);

        // All five conditions must hold, so a process on the skip list can never produce the
        // child-activity signal.
        var layeredSpawn = !skipExpectedHighVolumeClient
                           && processFresh
                           && endpoints.Count > 0
                           && highRiskChildren.Count > 0
                           && corroboratedSuspicious;

        // Session peers are common for ordinary clients; report them only for other processes.
        if (endpoints.Count > 0 && (!skipExpectedHighVolumeClient || layeredSpawn))
        {
            // Only the first usable peer is reported, so many connections still yield a single
            // Medium signal.
            var peer = endpoints[0];
            signals.Add(new RemoteSessionSignal(
                "established_non_loopback_peer",
                RemoteSessionSignalStrength.Medium,
                $"peer={peer.RemoteAddress}:{peer.RemotePort};scope={peer.PeerScope}"));
        }

        // Added even for skipped processes; as one Weak signal it cannot promote on its own.
        if (listeningEndpoints.Count > 0)
        {
            var endpoint = listeningEndpoints[0];
            signals.Add(new RemoteSessionSignal(
                "listening_non_loopback",
                RemoteSessionSignalStrength.Weak,
                $"local={endpoint.LocalAddress}:{endpoint.LocalPort};scope={endpoint.PeerScope}"));
        }

        if (nameOrPath)
        {
            signals.Add(new RemoteSessionSignal(
                "remote_ish_name_or_path",
                RemoteSessionSignalStrength.Weak,
                process.ProcessName));
        }

        if (suspiciousPortMatch)
        {
            signals.Add(new RemoteSessionSignal(
                "suspicious_port",
                RemoteSessionSignalStrength.Weak,
                "suspicious_tcp_port"));
        }

        // When layeredSpawn holds, endpoints is non-empty and the peer signal above was also
        // added, so this makes two Medium signals and ShouldPromote always returns true. Without
        // it, a non-skipped process with a peer, a remote-ish name and a suspicious port gives one
        // Medium and two Weak signals, which also promotes.
        if (layeredSpawn)
        {
            signals.Add(new RemoteSessionSignal(
                "remote_child_activity",
                RemoteSessionSignalStrength.Medium,
                $"highRiskChildren={highRiskChildren.Count};recentBinary=true;corroborated=true"));
        }

        return signals;
    }

    /// <summary>
    /// An empty list, or one without child activity, falls through to UNKNOWN_NETWORKED_CONTROLLER.
    /// </summary>
    public static string SelectNetworkDetectionRule(IEnumerable<RemoteSessionSignal> signals)
    {
        var list = signals as IList<RemoteSessionSignal> ?? signals.ToList();
        if (list.Any(s => s.Kind == "remote_child_activity"))
        {
            return "REMOTE_CHILD_ACTIVITY";
        }

        return "UNKNOWN_NETWORKED_CONTROLLER";
    }

    /// <summary>
    /// For example, "mysetup.exe" matches by its "setup" suffix, "installutil.exe" by its "install"
    /// prefix, and "cmd.exe" is rejected at the first check.
    /// </summary>
    private static bool IsInstallerLikeName(string fileName)
    {
        if (HighRiskShellHosts.Contains(fileName))
        {
            return false;
        }

        if (fileName.Equals("setup.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (fileName.Equals("install.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("installer.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Strips ".exe" so the suffix tests see the base name, turning "FooInstaller.exe" into
        // "FooInstaller".
        var baseName = fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^4]
            : fileName;

        return baseName.EndsWith("setup", StringComparison.OrdinalIgnoreCase)
               || baseName.EndsWith("installer", StringComparison.OrdinalIgnoreCase)
               || baseName.StartsWith("setup", StringComparison.OrdinalIgnoreCase)
               || baseName.StartsWith("install", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches Temp or Downloads as a whole folder segment with either separator, or the unexpanded
    /// %TEMP%/%TMP% text, ignoring case.
    /// </summary>
    private static bool IsTempOrDownloadsPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return path.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/Temp/", StringComparison.OrdinalIgnoreCase)
               || path.Contains("\\Downloads\\", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/Downloads/", StringComparison.OrdinalIgnoreCase)
               || path.Contains("%TEMP%", StringComparison.OrdinalIgnoreCase)
               || path.Contains("%TMP%", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trailing separators are removed first, so "C:/Tools/app.exe/" yields "app.exe". A bare name
    /// is returned unchanged, and blank input yields null.
    /// </summary>
    private static string? FileName(string? pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName))
        {
            return null;
        }

        var normalized = pathOrName.Replace('/', '\\').TrimEnd('\\');
        var index = normalized.LastIndexOf('\\');
        return index < 0 ? normalized : normalized[(index + 1)..];
    }
}
