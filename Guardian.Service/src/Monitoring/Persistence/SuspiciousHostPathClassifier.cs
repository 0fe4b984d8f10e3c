using System.Text.RegularExpressions;

namespace Guardian.Service.Monitoring.Persistence;

/// <summary>
/// User-writable drop folders (Temp, Downloads, Public) and script hosts running scripts from them.
/// </summary>
public static class SuspiciousHostPathClassifier
{
    /// <summary>
    /// Each entry matches as a substring anywhere in the backslash-normalised path, ignoring case.
    /// The %TEMP% and %TMP% forms catch paths that were never expanded.
    /// </summary>
    private static readonly string[] PayloadFolders = { "\\Temp\\", "\\Downloads\\", "\\Users\\Public\\", "%TEMP%", "%TMP%" };

    private static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe"
    };

    /// <summary>
    /// A quoted path may contain spaces. An unquoted path ends at whitespace, a quote or the end.
    /// Group p holds the path without quotes in both cases.
    /// </summary>
    private static readonly Regex ScriptPath = new(
        "\"(?<p>[^\"]+?\\.(?:ps1|bat|cmd|vbs|vbe|js|jse|wsf|hta))\"|(?<p>[^\\s\"]+?\\.(?:ps1|bat|cmd|vbs|vbe|js|jse|wsf|hta))(?=$|[\\s\"])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsPayloadOriginPath(string path)
    {
        var normalized = path.Replace('/', '\\');
        return PayloadFolders.Any(f => normalized.Contains(f, StringComparison.OrdinalIgnoreCase));
    }

    public static bool LooksLikeTempScriptExecution(string? hostExecutablePath, string? commandLine)
    {
        // The host is the last path segment, so "C:/Windows/cmd.exe" gives "cmd.exe".
        var host = hostExecutablePath?.Replace('/', '\\').Split('\\')[^1];
        return host is not null && ScriptHosts.Contains(host) && ExtractPayloadPath(commandLine, hostExecutablePath) is not null;
    }

    /// <summary>The first script named on the command line that lies in a payload folder, or null.</summary>
    public static string? ExtractPayloadPath(string? commandLine, string? hostExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
            return null;
        // The host path itself is skipped, so a host whose path ends in a script extension is
        // never its own payload.
        return ScriptPath.Matches(commandLine)
            .Select(m => m.Groups["p"].Value)
            .FirstOrDefault(p => !string.Equals(p, hostExecutablePath, StringComparison.OrdinalIgnoreCase) && IsPayloadOriginPath(p));
    }
}
