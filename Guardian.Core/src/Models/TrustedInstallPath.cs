namespace Guardian.Core.Models;

using WindowsFullPath = Correlation.WindowsFullPath;

/// <summary>
/// Well-known install folders of this PC, resolved from its special folders on Windows. Elsewhere
/// the default C:\ paths stand in, so the path rules behave the same for Windows-style paths.
/// </summary>
public sealed class TrustedInstallPath
{
    private static readonly Lazy<TrustedInstallPath> Current = new(Resolve);

    private static readonly string[] UserDeveloperFolders =
    {
        @"AppData\Local\Programs\cursor", @"AppData\Local\Programs\Microsoft VS Code",
        @"AppData\Local\Programs\Microsoft VS Code Insiders", @"AppData\Local\Programs\Windsurf",
        @"AppData\Local\Programs\Trae", @"AppData\Local\Programs\Antigravity", @"AppData\Local\JetBrains\Toolbox\apps"
    };

    private readonly string[] _windowsComponents;
    private readonly string[] _googleUpdaters;
    private readonly string[] _microsoftUpdaters;
    private readonly string[] _developerInstalls;
    private readonly string _windowsApps;
    private readonly string _users;

    private TrustedInstallPath(string windows, string programFiles, string programFilesX86, string programData, string users)
    {
        System32 = Join(windows, "System32");
        SysWOW64 = Join(windows, "SysWOW64");
        _windowsApps = Join(programFiles, "WindowsApps");
        _users = users;
        string[] both = { programFiles, programFilesX86 };
        _windowsComponents = new[]
        {
            System32, SysWOW64, Join(windows, "servicing"), Join(windows, "WinSxS"),
            Join(programFiles, "Windows Defender"), Join(programData, @"Microsoft\Windows Defender\Platform")
        };
        _googleUpdaters = both.SelectMany(p => new[] { Join(p, @"Google\Update"), Join(p, @"Google\GoogleUpdater") }).ToArray();
        _microsoftUpdaters = both.SelectMany(p => new[] { Join(p, @"Microsoft\EdgeUpdate"), Join(p, "Microsoft OneDrive") })
            .Append(Join(programFiles, @"Common Files\microsoft shared\ClickToRun")).ToArray();
        _developerInstalls = both.SelectMany(p => new[] { Join(p, "Microsoft VS Code"), Join(p, "Microsoft Visual Studio"), Join(p, "JetBrains") }).ToArray();
    }

    public string System32 { get; }
    public string SysWOW64 { get; }

    public static TrustedInstallPath ForThisPc() => Current.Value;

    /// <summary>
    /// The publisher (simple name or CN=) must begin with the vendor as a whole word, as in
    /// "Microsoft Corporation" or "Google LLC".
    /// </summary>
    public static bool SignedBy(string? signer, string vendor)
    {
        var s = signer?.Trim() ?? string.Empty;
        if (s.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            s = s[3..].TrimStart('"');
        return vendor.Length > 0 && s.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) &&
            (s.Length == vendor.Length || s[vendor.Length] is ' ' or ',' or '"');
    }

    public static bool IsUnder(string? path, string? root) => WindowsFullPath.IsUnder(path, root);

    public bool IsWindowsComponentDirectory(string? path) => _windowsComponents.Any(d => IsUnder(path, d));

    public bool IsGoogleUpdaterDirectory(string? path) => _googleUpdaters.Any(d => IsUnder(path, d));

    public bool IsMicrosoftUpdaterDirectory(string? path) => _microsoftUpdaters.Any(d => IsUnder(path, d));

    public bool IsWindowsAppsDirectory(string? path) => IsUnder(path, _windowsApps);

    /// <summary>
    /// Machine-wide IDE folders, per-user IDE installs under any profile, and the Windows Terminal
    /// package.
    /// </summary>
    public bool IsDeveloperInstall(string? path) =>
        _developerInstalls.Any(d => IsUnder(path, d)) ||
        UserDeveloperFolders.Any(rel => IsUnderChild(path, _users, string.Empty, rel)) ||
        IsUnderChild(path, _windowsApps, "Microsoft.WindowsTerminal_", string.Empty);

    /// <summary>
    /// Under root\child\rel, where child is the path's own folder directly under root and starts with
    /// childPrefix.
    /// </summary>
    private static bool IsUnderChild(string? path, string root, string childPrefix, string rel)
    {
        var p = path?.Replace('/', '\\');
        var r = root.Replace('/', '\\').TrimEnd('\\') + "\\";
        if (p is null || root.Length == 0 || !p.StartsWith(r, StringComparison.OrdinalIgnoreCase))
            return false;
        var child = p[r.Length..].Split('\\')[0];
        return child is not ("" or "." or "..") && child.StartsWith(childPrefix, StringComparison.OrdinalIgnoreCase) &&
            IsUnder(path, Join(r + child, rel));
    }

    private static string Join(string root, string relative) => root.TrimEnd('\\', '/') + "\\" + relative;

    private static TrustedInstallPath Resolve()
    {
        if (!OperatingSystem.IsWindows())
            return new(@"C:\Windows", @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData", @"C:\Users");
        // The profiles folder is the parent of the Public profile (C:\Users\Public\Documents).
        var publicDocuments = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
        return new(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Path.GetDirectoryName(Path.GetDirectoryName(publicDocuments)) ?? string.Empty);
    }
}
