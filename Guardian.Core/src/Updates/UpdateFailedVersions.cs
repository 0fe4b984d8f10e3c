using System.Runtime.Versioning;
using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// UpdateFailedVersions is the per-machine record of versions rejected earlier.
/// Plain text, one version per line, no header; blank lines and lines starting with '#' are ignored.
/// </summary>
public static class UpdateFailedVersions
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuasaRex", "Guardian", "updates", "failed-versions.txt");

    /// <summary>
    /// True when the version was previously rejected. Any doubt (missing or unreadable file, untrusted owner)
    /// answers false.
    /// </summary>
    public static bool Contains(string version, string? path = null)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        string file = path ?? DefaultPath;
        try
        {
            if (!File.Exists(file))
            {
                return false;
            }

            // A writable, wrongly-owned records file is ignored rather than trusted.
            if (OperatingSystem.IsWindows() && !ProgramDataAcl.CanLoad(file))
            {
                return false;
            }

            // ReadLines streams the file, so the first match stops the read.
            foreach (string line in File.ReadLines(file))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                {
                    continue;
                }

                // Both sides are trimmed and compared case-insensitively, e.g. " 2.4.0-RC1 "
                // matches a stored "2.4.0-rc1".
                if (string.Equals(trimmed, version.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Remember durably marks this version as rejected. Idempotent (one line per version) and
    /// best-effort: a failure to record is logged, not thrown.
    /// </summary>
    public static void Remember(string version, string? path = null)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        // This is the only duplicate check. Contains answers false for an unreadable or
        // wrongly-owned file, so in that case the version is appended again.
        if (Contains(version, path))
        {
            return;
        }

        string file = path ?? DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The trailing newline keeps the next appended version on its own line.
            File.AppendAllText(file, version.Trim() + Environment.NewLine);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Failed to remember rejected update version " + version.Trim());
        }
    }
}
