using System.Text.RegularExpressions;
using Guardian.Core.Events;
using Guardian.Core.Ipc;

namespace Guardian.Core.Correlation;

/// <summary>
/// Recognises the product's own install, update and uninstall activity from paths, command lines
/// and capture-time metadata, so correlation does not score it as payload. No I/O: package
/// signatures are checked by the service at capture and arrive as metadata.
/// </summary>
public static class OwnInstallTrust
{
    private const string PackageAuthenticodeKey = "guardianPackageAuthenticode";
    private const string ParentImageKey = "parentImage";
    private const string ServiceName = "QuasarexGuardian";

    private static readonly Regex CommandLineToken = new(@"(?:""[^""]*""|[^\s""])+", RegexOptions.Compiled);
    private static readonly string[] ServiceControlTools = { "sc.exe", "net.exe", "net1.exe" };
    private static readonly string[] PackageEventTypes =
    {
        SecurityEventTypes.ProcessStarted, SecurityEventTypes.ProcessObservationEnriched,
        SecurityEventTypes.MsiExecuted, SecurityEventTypes.ElevatedProcessStarted
    };

    /// <summary>
    /// On Windows the service must be Guardian.Service.exe under the install folder; a console run
    /// may also be the staged uninstall commit host. Not applied off Windows.
    /// </summary>
    public static bool IsApprovedServiceProcess(string? processPath, bool isWindowsService, OwnInstallLocations locations)
    {
        if (!OperatingSystem.IsWindows())
            return true;
        return string.Equals(FileName(processPath), PipeServerAttestation.ServiceFileName, StringComparison.OrdinalIgnoreCase) &&
            (WindowsFullPath.IsUnder(processPath, locations.GuardianDirectory) ||
             (!isWindowsService && WindowsFullPath.IsUnder(processPath, locations.UninstallCommitDirectory)));
    }

    public static bool IsVerifiedOwnBinary(string? path, OwnInstallLocations locations) =>
        WindowsFullPath.IsUnder(path, locations.GuardianDirectory) ||
        WindowsFullPath.IsUnder(path, locations.UpdateRunnerDirectory) ||
        WindowsFullPath.IsUnder(path, locations.UninstallCommitDirectory);

    /// <summary>
    /// Fully qualified .msi paths named on a command line, for the capture-time signature check.
    /// </summary>
    public static IEnumerable<string> EnumeratePackagePaths(string? commandLine) =>
        Packages(commandLine)
            .Where(p => p.Length > 2 && p[1] == ':' && p[2] is '\\' or '/' || p.StartsWith(@"\\", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A process start of system msiexec or an own binary whose packages (at least one) all lie under
    /// the updates folder.
    /// </summary>
    public static bool MayCarryVerifiedPackage(string eventType, string? path, string? commandLine, OwnInstallLocations locations) =>
        PackageEventTypes.Contains(eventType) &&
        (IsSystemMsiexec(path, locations) || IsVerifiedOwnBinary(path, locations)) &&
        Packages(commandLine).Any() && PackagesUnderUpdates(commandLine, locations);

    public static bool IsTrustedPackageEvent(
        string eventType,
        string? path,
        string? commandLine,
        IReadOnlyDictionary<string, string>? metadata,
        OwnInstallLocations locations) =>
        Meta(metadata, PackageAuthenticodeKey) == "valid" && MayCarryVerifiedPackage(eventType, path, commandLine, locations);

    /// <summary>
    /// System msiexec started by an own binary that installs no package from outside the updates
    /// folder.
    /// </summary>
    public static bool IsUpdaterMsiexec(
        string? path,
        string? commandLine,
        IReadOnlyDictionary<string, string>? metadata,
        OwnInstallLocations locations) =>
        IsSystemMsiexec(path, locations) &&
        IsVerifiedOwnBinary(Meta(metadata, ParentImageKey), locations) &&
        PackagesUnderUpdates(commandLine, locations);

    /// <summary>
    /// Evidence that an own update is running: the update runner, or msiexec on a verified package.
    /// </summary>
    public static bool IsVerifiedOwnUpdate(SecurityEvent e, OwnInstallLocations locations) =>
        WindowsFullPath.IsUnder(e.ExecutablePath, locations.UpdateRunnerDirectory) ||
        IsTrustedPackageEvent(e.EventType, e.ExecutablePath, e.CommandLine, e.Metadata, locations) ||
        IsUpdaterMsiexec(e.ExecutablePath, e.CommandLine, e.Metadata, locations);

    /// <summary>
    /// Servicing and WinSxS workers, and System32/SysWOW64 tools that an own binary started.
    /// </summary>
    public static bool IsWindowsHelper(SecurityEvent e, IReadOnlyList<SecurityEvent> events, OwnInstallLocations locations) =>
        WindowsFullPath.IsUnder(e.ExecutablePath, locations.ServicingDirectory) ||
        WindowsFullPath.IsUnder(e.ExecutablePath, locations.WinSxSDirectory) ||
        (IsSystemBinary(e.ExecutablePath, locations) &&
         IsVerifiedOwnBinary(Parent(e, events)?.ExecutablePath ?? Meta(e.Metadata, ParentImageKey), locations));

    /// <summary>
    /// sc/net naming the Guardian service, started by an own binary.
    /// </summary>
    public static bool IsUpdaterServiceControl(SecurityEvent e, OwnInstallLocations locations) =>
        ServiceControlTools.Contains(FileName(e.ExecutablePath), StringComparer.OrdinalIgnoreCase) &&
        IsSystemBinary(e.ExecutablePath, locations) &&
        Tokens(e.CommandLine).Contains(ServiceName, StringComparer.OrdinalIgnoreCase) &&
        IsVerifiedOwnBinary(Meta(e.Metadata, ParentImageKey), locations);

    /// <summary>
    /// The Windows Installer service (msiexec /V).
    /// </summary>
    public static bool IsInstallerServiceProcess(SecurityEvent e, OwnInstallLocations locations) =>
        IsSystemMsiexec(e.ExecutablePath, locations) && HasSwitch(e.CommandLine, "V");

    public static bool IsEmbeddingServerOfInstallerService(SecurityEvent e, IReadOnlyList<SecurityEvent> events, OwnInstallLocations locations) =>
        IsSystemMsiexec(e.ExecutablePath, locations) && HasSwitch(e.CommandLine, "Embedding") &&
        Parent(e, events) is { } parent && IsInstallerServiceProcess(parent, locations);

    public static bool IsConhostOfSetupMsiexec(SecurityEvent e, IReadOnlyList<SecurityEvent> events, OwnInstallLocations locations) =>
        string.Equals(FileName(e.ExecutablePath), "conhost.exe", StringComparison.OrdinalIgnoreCase) &&
        IsSystemBinary(e.ExecutablePath, locations) &&
        Parent(e, events) is { } parent && IsSystemMsiexec(parent.ExecutablePath, locations);

    /// <summary>
    /// File name of the installer: the "package" metadata, else the first .msi on the command line,
    /// else the executable itself.
    /// </summary>
    public static string? UnexpectedInstallerFileName(SecurityEvent e) =>
        FileName(Meta(e.Metadata, "package")) ?? FileName(Packages(e.CommandLine).FirstOrDefault()) ?? FileName(e.ExecutablePath);

    private static bool PackagesUnderUpdates(string? commandLine, OwnInstallLocations locations)
    {
        // The updates folder is the parent of the update runner folder.
        var runner = locations.UpdateRunnerDirectory.Replace('/', '\\').TrimEnd('\\');
        var updates = runner[..Math.Max(runner.LastIndexOf('\\'), 0)];
        return Packages(commandLine).All(p => WindowsFullPath.IsUnder(p, updates));
    }

    private static bool IsSystemBinary(string? path, OwnInstallLocations locations) =>
        WindowsFullPath.IsUnder(path, locations.SystemDirectory) || WindowsFullPath.IsUnder(path, locations.SysWow64Directory);

    private static bool IsSystemMsiexec(string? path, OwnInstallLocations locations) =>
        string.Equals(FileName(path), "msiexec.exe", StringComparison.OrdinalIgnoreCase) && IsSystemBinary(path, locations);

    /// <summary>
    /// The earliest other event of the parent process id at or before this one.
    /// </summary>
    private static SecurityEvent? Parent(SecurityEvent e, IReadOnlyList<SecurityEvent> events) =>
        e.ParentProcessId is { } ppid
            ? events.FirstOrDefault(x => x.ProcessId == ppid && x.EventId != e.EventId && x.OccurredAt <= e.OccurredAt)
            : null;

    private static bool HasSwitch(string? commandLine, string name) =>
        Tokens(commandLine).Any(t => t.Length == name.Length + 1 && t[0] is '/' or '-' &&
            t.EndsWith(name, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> Packages(string? commandLine) =>
        Tokens(commandLine).Where(t => t.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whitespace-separated tokens; double quotes group and are dropped.
    /// </summary>
    private static IEnumerable<string> Tokens(string? commandLine) =>
        string.IsNullOrWhiteSpace(commandLine)
            ? Enumerable.Empty<string>()
            : CommandLineToken.Matches(commandLine).Select(m => m.Value.Replace("\"", string.Empty));

    private static string? Meta(IReadOnlyDictionary<string, string>? metadata, string key) =>
        metadata is not null && metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    private static string? FileName(string? path)
    {
        var trimmed = path?.Replace('/', '\\').TrimEnd('\\');
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed[(trimmed.LastIndexOf('\\') + 1)..];
    }
}
