/*
 * Extracts a remote tool's caller or device id for a watched process, trying sources in a fixed
 * order: the process command line, then its main window title, then the tail of the tool's
 * connection log files. Command-line and title clues count only when the process started within
 * the freshness window. Log lines count only when they carry a parseable, fresh timestamp and, if
 * a session start time is given, fall inside the window around it. Log files are used only when
 * they sit outside user profile roots and, on Windows, pass an owner and ACL check.
 * SessionCallerBinding calls into this with SessionCallerGrace so each session is pinned to one
 * caller id.
 */
namespace Guardian.Service.Monitoring;

using System.Text.RegularExpressions;

/// <summary>
/// Passive caller/device ID extraction from process command lines and window titles,
/// plus fresh lines from the tools' connection logs.
/// </summary>
public static partial class RemoteCallerIdReader
{
    /// <summary>Maximum age of a process start or log line for it to count as fresh.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    /// <summary>Log line accepted as the current session only within this window of the first inbound port hit.</summary>
    public static readonly TimeSpan SessionCallerGrace = TimeSpan.FromMinutes(2);

    /// <summary>Allow a short clock skew when a log line is stamped just before the first hit we saw.</summary>
    public static readonly TimeSpan LogBeforeSessionSkew = TimeSpan.FromSeconds(30);

    /// <summary>Try command line, main window title, then tool connection logs.</summary>
    public static string? TryRead(string toolId, ObservedProcess process, DateTimeOffset? observedAt = null)
    {
        // A blank tool id returns null before any process field is read.
        if (string.IsNullOrWhiteSpace(toolId)) return null;
        var now = observedAt ?? DateTimeOffset.UtcNow;

        // Without a creation time, or with one outside IsFresh's window, the process's own clues
        // are skipped and only the logs are tried.
        if (ProcessStartedRecently(process.CreationTime, now))
        {
            var cmd = FromCommandLine(toolId, process.CommandLine);
            if (cmd is not null) return cmd;

            var title = FromMainWindowTitle(toolId, process.MainWindowTitle);
            if (title is not null) return title;
        }

        // Fall back to the tool's connection logs; only fresh, trusted lines count.
        return FromConnectionLogs(toolId, process, now, null);
    }

    /// <summary>
    /// Use the first same-process clue when several rows report the same tool (e.g. helper + main).
    /// Same rules as <see cref="TryRead"/> for each row.
    /// </summary>
    public static string? TryReadFromAny(
        string toolId,
        IEnumerable<RemoteToolMatch> matches,
        DateTimeOffset observedAt,
        DateTimeOffset? sessionSeenAt = null)
    {
        if (string.IsNullOrWhiteSpace(toolId)) return null;

        // The first row is kept even when its process is stale, so its executable folder can still
        // be used to find log files.
        ObservedProcess? firstProcess = null;
        foreach (var m in matches)
        {
            firstProcess ??= m.Process;
            if (!ProcessStartedRecently(m.Process.CreationTime, observedAt)) continue;

            var cmd = FromCommandLine(toolId, m.Process.CommandLine);
            if (cmd is not null) return cmd;

            var title = FromMainWindowTitle(toolId, m.Process.MainWindowTitle);
            if (title is not null) return title;
        }

        // With no rows, firstProcess stays null and only the fixed system log locations are
        // searched.
        return FromConnectionLogs(toolId, firstProcess, observedAt, sessionSeenAt);
    }

    internal static string? FromCommandLine(string toolId, string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return null;

        var line = commandLine.Trim();
        // Any command line containing "tcp=" or "protocol=" yields no id at all, whichever tool it
        // belongs to.
        if (line.Contains("tcp=", StringComparison.OrdinalIgnoreCase)
            || line.Contains("protocol=", StringComparison.OrdinalIgnoreCase)) return null;

        // Tool ids are compared in lower case; an id with no case here returns null.
        return toolId.ToLowerInvariant() switch
        {
            "anydesk" => FirstMatch(line, AnyDeskCmd()),
            "teamviewer" => FirstMatch(line, TeamViewerCmd()),
            "rustdesk" => FirstMatch(line, RustDeskCmd()),
            "chrome-remote-desktop" => FirstMatch(line, ChromeRemoteCmd()),
            "ultraviewer" => FirstMatch(line, DigitIdFlagCmd()),
            "supremo" => FirstMatch(line, DigitIdFlagCmd()),
            "screenconnect" => FirstMatch(line, ScreenConnectCmd()),
            "splashtop" => FirstMatch(line, SplashtopCmd()),
            "quickassist" or "quick-assist" => FirstMatch(line, QuickAssistCmd()),
            _ => null
        };
    }

    internal static string? FromMainWindowTitle(string toolId, string? windowTitle)
    {
        if (string.IsNullOrWhiteSpace(windowTitle)) return null;

        var title = windowTitle.Trim();
        return toolId.ToLowerInvariant() switch
        {
            "anydesk" => FirstMatch(title, AnyDeskTitle()),
            "teamviewer" => FirstMatch(title, TeamViewerTitle()),
            "rustdesk" => FirstMatch(title, RustDeskTitle()),
            "ultraviewer" => FirstMatch(title, UltraViewerTitle()),
            "supremo" => FirstMatch(title, SupremoTitle()),
            _ => null
        };
    }

    internal static string? FromConnectionLogs(string toolId, ObservedProcess? process, DateTimeOffset observedAt, DateTimeOffset? sessionSeenAt)
    {
        // Paths come back in priority order and the first file yielding an id wins; a tool with no
        // known log paths gives null.
        foreach (var logPath in ConnectionLogPaths(toolId, process))
        {
            var id = ReadSessionCallerId(toolId, logPath, observedAt, sessionSeenAt);
            if (id is not null) return id;
        }

        return null;
    }

    internal static IEnumerable<string> ConnectionLogPaths(string toolId, ObservedProcess? process)
    {
        // Full paths are deduplicated case-insensitively so the same file reached by two routes is
        // read only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            // Never trust paths under per-user roots (HKCU hijack, copied AppData tree).
            if (IsUserWritableLogPath(p)) return;
            // The check runs again after GetFullPath because segments such as ".." can resolve a
            // harmless-looking path into a profile root.
            try
            {
                var full = Path.GetFullPath(p);
                if (IsUserWritableLogPath(full)) return;
                if (seen.Add(full)) paths.Add(full);
            }
            catch { /* unsafe or unreadable path */ }
        }

        // These system-wide folders are listed first, so they take priority over files beside the
        // running executable.
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        switch (toolId.ToLowerInvariant())
        {
            case "anydesk":
                Add(Path.Combine(common, "AnyDesk", "connection_trace.txt"));
                Add(Path.Combine(common, "AnyDesk", "ad.trace"));
                // The folder of the running executable is added last, and only after passing the
                // same trust filter as every other path.
                if (!string.IsNullOrWhiteSpace(process?.Path))
                {
                    var root = Path.GetDirectoryName(process.Path);
                    Add(Path.Combine(root ?? "", "connection_trace.txt"));
                    Add(Path.Combine(root ?? "", "ad.trace"));
                }
                break;
            case "teamviewer":
                Add(Path.Combine(programFiles, "TeamViewer", "Connections_incoming.txt"));
                Add(Path.Combine(programFilesX86, "TeamViewer", "Connections_incoming.txt"));
                Add(Path.Combine(common, "TeamViewer", "Connections_incoming.txt"));
                if (!string.IsNullOrWhiteSpace(process?.Path))
                {
                    Add(Path.Combine(Path.GetDirectoryName(process.Path) ?? "", "Connections_incoming.txt"));
                }
                break;
        }

        return paths;
    }

    internal static string? ReadNewestCallerId(string toolId, string path, DateTimeOffset observedAt)
        => ReadSessionCallerId(toolId, path, observedAt, null);

    /// <summary>
    /// <paramref name="sessionSeenAt"/>: when set, accept only caller-id lines from
    /// <see cref="LogBeforeSessionSkew"/> before to <see cref="SessionCallerGrace"/> after the first
    /// inbound hit; otherwise take the newest fresh caller id in the file.
    /// </summary>
    internal static string? ReadSessionCallerId(string toolId, string path, DateTimeOffset observedAt, DateTimeOffset? sessionSeenAt)
    {
        // A missing file is not an error; the caller simply moves on to the next path.
        if (!File.Exists(path)) return null;
        try
        {
            // Only the last 64 KB is read, so a long-running log costs a bounded read and only
            // recent entries are searched.
            var lines = ReadTailLines(path, 64 * 1024);
            // Lines are scanned from the end, so the newest matching entry is considered first.
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                var id = MatchLogLine(toolId, lines[i]);
                if (id is null) continue;
                // Lines that name an id but read as ended sessions are skipped, and older lines
                // are then examined.
                if (IsClosedSessionLine(toolId, lines[i])) continue;
                // Without a session time, the newest id line lacking a parseable stamp ends the
                // search with null; with a session time, it is skipped.
                if (!TryParseLineTime(lines[i], out var lineUtc))
                {
                    if (sessionSeenAt is not null) continue;
                    return null;
                }

                // The first stale line stops the scan, since the lines before it are taken to be
                // older still.
                if (!IsFresh(lineUtc, observedAt)) return null;
                // Example: first hit at 12:00:00 accepts stamps from 11:59:30 to 12:02:00; a line
                // at 12:03 is skipped and older lines are tried.
                if (sessionSeenAt is { } seen
                    && (lineUtc < seen - LogBeforeSessionSkew || lineUtc > seen + SessionCallerGrace))
                    continue;

                return id;
            }
        }
        catch
        {
            // Read or parse failures, such as a locked or vanished file, yield null instead of an
            // exception.
            return null;
        }

        return null;
    }

    internal static bool IsClosedSessionLine(string toolId, string line)
    {
        // For the "teamviewer" id, a row carrying two or more timestamps is treated as finished;
        // any tool's row containing a closing word also counts.
        if (toolId.Equals("teamviewer", StringComparison.OrdinalIgnoreCase)
            && LineTimestamp().Matches(line).Count >= 2) return true;
        return ClosedSessionWord().IsMatch(line);
    }

    /// <summary>
    /// A missing creation time never counts as recent.
    /// </summary>
    private static bool ProcessStartedRecently(DateTimeOffset? created, DateTimeOffset observedAt)
        => created is { } t && IsFresh(t, observedAt);

    private static bool IsFresh(DateTimeOffset when, DateTimeOffset observedAt)
    {
        // Example: observedAt 12:00 accepts 11:50 through 12:02; the two minutes of future
        // tolerance reuse SessionCallerGrace to absorb clock skew.
        var age = observedAt - when;
        return age >= -SessionCallerGrace && age <= MaxAge;
    }

    internal static bool TryParseLineTime(string line, out DateTimeOffset utc)
    {
        utc = default;
        // Only the first timestamp on the line is parsed; 'T' separators are turned into spaces so
        // one format string fits both styles.
        var m = LineTimestamp().Match(line);
        if (!m.Success) return false;
        var raw = m.Value.Replace('T', ' ');
        // A dash at index 4 marks a year-first stamp; a day-first "dd-MM-yyyy" stamp has a digit
        // there, so it falls through to the second branch.
        if (raw.Length >= 5 && raw[4] == '-')
        {
            // AnyDesk: naive local wall-clock (yyyy-MM-dd HH:mm:ss).
            if (!DateTime.TryParseExact(
                    raw, "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var localTime)) return false;

            // The stamp is read as this machine's local time and then converted to UTC, so a
            // change of machine time zone shifts every result.
            utc = new DateTimeOffset(
                DateTime.SpecifyKind(localTime, DateTimeKind.Local)).ToUniversalTime();
            return true;
        }

        // Day-first stamps (dd.MM.yyyy, dd/MM/yyyy, dd-MM-yyyy) as local wall-clock.
        {
            // Dots and slashes become dashes, so "dd.MM.yyyy" and "dd/MM/yyyy" stamps are both
            // parsed with the single pattern below.
            var compact = raw.Replace('.', '-').Replace('/', '-');
            if (!DateTime.TryParseExact(
                    compact, "dd-MM-yyyy HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var localTime)) return false;

            utc = new DateTimeOffset(
                DateTime.SpecifyKind(localTime, DateTimeKind.Local)).ToUniversalTime();
            return true;
        }
    }

    internal static string? MatchLogLine(string toolId, string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        return toolId.ToLowerInvariant() switch
        {
            "anydesk" => FirstMatch(line, AnyDeskLog()),
            "teamviewer" => FirstMatch(line, TeamViewerLog()),
            "rustdesk" => FirstMatch(line, RustDeskLog()),
            _ => null
        };
    }

    /// <summary>
    /// True if the file lives under a per-user profile root or its ACL fails the
    /// trust check. Caller-id logs for system services must not trust these
    /// paths; see <see cref="CallerLogTrustFails"/>.
    /// </summary>
    internal static bool IsUserWritableLogPath(string path)
    {
        // A path that cannot be normalized is reported as user-writable, so it is rejected.
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return true; }

        // A profile-root hit rejects the path by location alone, without reading any ACL.
        foreach (var root in EnumerateUserProfileRoots())
        {
            if (IsUnderDirectory(full, root)) return true;
        }

        // Off Windows, or when the file does not exist yet, only the location check applies and
        // the path is accepted.
        if (!OperatingSystem.IsWindows() || !File.Exists(full)) return false;
        try
        {
            // Only the owner and the access rules are read; any failure to read them marks the
            // file as untrusted.
            var security = new FileInfo(full).GetAccessControl(
                System.Security.AccessControl.AccessControlSections.Access
                | System.Security.AccessControl.AccessControlSections.Owner);
            var owner = security.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                as System.Security.Principal.SecurityIdentifier;
            var userWrite = AccessRulesAllowUserWrite(security);
            return CallerLogTrustFails(owner?.Value, userWrite);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// successful trust needs a non-write-bucket owner (SYSTEM/Admins). Unknown
    /// owners — empty ACLs, foreign domains — are treated as untrusted.
    /// </summary>
    internal static bool CallerLogTrustFails(string? ownerSid, bool usersCanWrite)
    {
        // Example: owner S-1-5-18 with no user write rule gives false (trusted); the same owner
        // with a write grant for Users gives true.
        if (usersCanWrite) return true;
        if (string.IsNullOrWhiteSpace(ownerSid)) return true;
        return !ownerSid.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase)
            && !ownerSid.Equals("S-1-5-32-544", StringComparison.OrdinalIgnoreCase);
    }

    private static bool AccessRulesAllowUserWrite(
        System.Security.AccessControl.FileSecurity security)
    {
        // Any one of these rights is enough to count a rule as granting write access, including
        // the right to rewrite the ACL or take ownership.
        const System.Security.AccessControl.FileSystemRights writeRights =
            System.Security.AccessControl.FileSystemRights.WriteData
            | System.Security.AccessControl.FileSystemRights.AppendData
            | System.Security.AccessControl.FileSystemRights.ChangePermissions
            | System.Security.AccessControl.FileSystemRights.TakeOwnership;
        // Both explicit and inherited rules are checked, so a write grant inherited from the
        // parent folder also fails the file.
        foreach (System.Security.AccessControl.FileSystemAccessRule rule
                 in security.GetAccessRules(true, true,
                     typeof(System.Security.Principal.SecurityIdentifier)))
        {
            // Deny rules are ignored; only Allow rules that carry a write right are inspected.
            if (rule.AccessControlType != System.Security.AccessControl.AccessControlType.Allow)
                continue;
            var rights = rule.FileSystemRights;
            if ((rights & writeRights) == 0)
                continue;
            var sid = rule.IdentityReference as System.Security.Principal.SecurityIdentifier;
            var value = sid?.Value ?? "";
            // Any account SID starting "S-1-5-21-" counts, besides the four broad groups named
            // here.
            if (value is "S-1-1-0"   // Everyone
                || value is "S-1-5-11" // Authenticated Users
                || value is "S-1-5-32-545" // Users
                || value is "S-1-5-4"      // Interactive
                || value.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)) // domain/local user
                return true;
        }
        return false;
    }

    /// <summary>
    /// The separator is appended before comparing so that a root "C:\Users\Al" does not match
    /// "C:\Users\Alice\x".
    /// </summary>
    private static bool IsUnderDirectory(string full, string root)
    {
        var normRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A root that trims down to nothing, such as "/", never matches, so it cannot reject every
        // path.
        if (normRoot.Length == 0) return false;
        return full.StartsWith(normRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(normRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Roots are produced lazily: the current profile first, then every folder under the system
    /// drive's Users folder.
    /// </summary>
    private static IEnumerable<string> EnumerateUserProfileRoots()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            // Off Windows only the AppData folder below the profile is treated as a user root, not
            // the whole home folder.
            yield return OperatingSystem.IsWindows() ? profile : Path.Combine(profile, "AppData");
        }

        // When the system directory yields no drive root, only the current profile root is
        // returned.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.IsNullOrWhiteSpace(systemRoot)) yield break;

        var users = Path.Combine(systemRoot, "Users");
        string[] dirs;
        // If the Users folder cannot be listed, enumeration stops with whatever roots were already
        // yielded.
        try { dirs = Directory.GetDirectories(users); }
        catch { yield break; }

        foreach (var dir in dirs)
        {
            var name = Path.GetFileName(dir);
            // These shared profile folders are not treated as per-user roots, so paths under them
            // are left to the ACL check.
            if (string.Equals(name, "Public", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(name, "Default User", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(name, "All Users", StringComparison.OrdinalIgnoreCase)) continue;
            yield return dir;
        }
    }

    private static List<string> ReadTailLines(string path, int maxBytes)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var length = fs.Length;
        // Example: a 100,000-byte file with maxBytes 65,536 starts reading at byte 34,464.
        var start = length > maxBytes ? length - maxBytes : 0;
        fs.Position = start;
        using var reader = new StreamReader(fs);
        // Reading from mid-file almost always lands inside a line, so the first partial line is
        // dropped.
        if (start > 0) reader.ReadLine();

        var lines = new List<string>();
        while (true)
        {
            var line = reader.ReadLine();
            if (line is null) break;
            lines.Add(line);
        }
        return lines;
    }

    private static string? FirstMatch(string line, Regex regex)
    {
        var m = regex.Match(line);
        if (!m.Success) return null;

        // Groups from index 1 are tried in order, so with alternative patterns whichever capture
        // actually matched is used.
        for (var i = 1; i < m.Groups.Count; i++)
        {
            var g = m.Groups[i];
            if (g.Success && !string.IsNullOrWhiteSpace(g.Value))
                return NormalizeCallerId(g.Value);
        }
        return null;
    }

    private static string? NormalizeCallerId(string raw)
    {
        var id = Guardian.Core.Models.RemoteToolApiNames.RemoteId(raw);
        if (id is null) return null;
        // Ids made only of digits and dashes lose their dashes; if RemoteId returns "123-456-789",
        // the result is "123456789", while mixed ids keep their dashes.
        if (id.All(c => char.IsDigit(c) || c == '-'))
            return id.Replace("-", "", StringComparison.Ordinal);
        return id;
    }

    // --- Patterns: only full-command tokens and specific log keys ---

    [GeneratedRegex(@"(?:--?id|id)[=:\s]+(\d{6,12})\b|(?:^|[\s""])(\d{9,12})(?:\s|$|"")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnyDeskCmd();

    /// <summary>
    /// The id must follow "--id" or "id" plus a separator and run 6 to 15 digits.
    /// </summary>
    [GeneratedRegex(@"(?:--id|id)[=:\s]+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TeamViewerCmd();

    [GeneratedRegex(@"(?:--id|id)[=:\s]+([0-9]{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RustDeskCmd();

    /// <summary>
    /// Captures a 3 to 80 character code or host token after "--code" or "--host".
    /// </summary>
    [GeneratedRegex(@"(?:--code|--host)[=:\s]+([A-Za-z0-9._@\-]{3,80})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ChromeRemoteCmd();

    /// <summary>
    /// Shared by two tool ids; one or two leading dashes, or none, are allowed before "id".
    /// </summary>
    [GeneratedRegex(@"(?:--?id|id)[=:\s]+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DigitIdFlagCmd();

    /// <summary>
    /// Captures a 6 to 80 character token after "s", "session" or "client" and a separator.
    /// </summary>
    [GeneratedRegex(@"(?:s|session|client)[=:\s]+([A-Za-z0-9\-_]{6,80})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScreenConnectCmd();

    /// <summary>
    /// Accepts "--session", "--sessionid" or "sessionid" before the token.
    /// </summary>
    [GeneratedRegex(@"(?:--session(?:id)?|sessionid)[=:\s]+([A-Za-z0-9\-_]{6,80})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SplashtopCmd();

    /// <summary>
    /// Captures the token after "--conversationid" or "--code".
    /// </summary>
    [GeneratedRegex(@"(?:--conversationid|--code)[=:\s]+([A-Za-z0-9\-_]{6,80})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuickAssistCmd();

    /// <summary>
    /// Any non-digit run may separate the tool name from a 9 to 12 digit id in the title.
    /// </summary>
    [GeneratedRegex(@"(?:AnyDesk)\D+(\d{9,12})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnyDeskTitle();

    /// <summary>
    /// Matches "ID" followed by a colon or space and 6 to 15 digits anywhere in the title.
    /// </summary>
    [GeneratedRegex(@"(?:ID)[:\s]+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TeamViewerTitle();

    [GeneratedRegex(@"(?:RustDesk)\D+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RustDeskTitle();

    [GeneratedRegex(@"(?:UltraViewer)\D+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UltraViewerTitle();

    [GeneratedRegex(@"(?:SupRemo|Supremo)\D+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SupremoTitle();

    /// <summary>
    /// Example: "Incoming session from 123 456 789" captures "123 456 789"; grouped ids of three or
    /// four digits may use dashes or spaces.
    /// </summary>
    [GeneratedRegex(@"Incoming(?:\s+session)?(?:\s+from)?[\s\t:]+(\d{3,4}(?:[-\s]?\d{3,4}){1,3}|\d{6,12})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AnyDeskLog();

    /// <summary>
    /// The id must open the line, after optional whitespace, with no key before it.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d{6,15})\b", RegexOptions.CultureInvariant)]
    private static partial Regex TeamViewerLog();

    // Keys restricted to remote peer ID terms. Avoid broad `uuid=` / `relay_id=` /
    // `session_id=` which local RustDesk log rows also carry for your own machine.
    [GeneratedRegex(@"(?:peer[_ ]?id|remote[_ ]?id)\D+(\d{6,15})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RustDeskLog();

    /// <summary>
    /// Matches year-first "yyyy-MM-dd HH:mm:ss" or day-first stamps with '.', '/' or '-'
    /// separators, each with a space or 'T' before the time.
    /// </summary>
    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}|\d{2}[./-]\d{2}[./-]\d{4}[ T]\d{2}:\d{2}:\d{2}", RegexOptions.CultureInvariant)]
    private static partial Regex LineTimestamp();

    /// <summary>
    /// Whole-word and case-insensitive, so "Disconnected" matches but "enclosed" does not.
    /// </summary>
    [GeneratedRegex(@"\b(closed|rejected|disconnected|ended|failed|denied|cancelled|canceled|timeout)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClosedSessionWord();
}
