using System.Runtime.Versioning;
using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// UpdateVersionFloor is the locally persisted minimum installable version. Raise-only.
/// Plain text, one three-part version, no trailing newline.
/// </summary>
public static class UpdateVersionFloor
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuasaRex", "Guardian", "updates", "min-version.txt");

    /// <summary>
    /// Read returns the persisted floor, or 0.0.0 when the file is absent, unreadable, untrusted or not a
    /// parseable version.
    /// </summary>
    public static Version Read(string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            if (!File.Exists(file))
            {
                // 0.0.0 means no floor; every parseable version compares at or above it.
                return new Version(0, 0, 0);
            }

            // A writable-by-anyone file must not be able to set the floor.
            if (OperatingSystem.IsWindows() && !ProgramDataAcl.CanLoad(file))
            {
                return new Version(0, 0, 0);
            }

            string text = File.ReadAllText(file);
            // A version with no build part (Build is -1) becomes build 0, e.g. "3.2" reads as
            // 3.2.0. Any revision part is dropped, so comparisons use three parts.
            return ProductVersionStamp.TryParse(text, out var parsed)
                ? new Version(parsed.Major, parsed.Minor, parsed.Build < 0 ? 0 : parsed.Build)
                : new Version(0, 0, 0);
        }
        catch
        {
            return new Version(0, 0, 0);
        }
    }

    /// <summary>
    /// RaiseTo persists version as the floor when it is above the current one. Never lowers.
    /// Failures are logged and rethrown.
    /// </summary>
    public static void RaiseTo(string version, string? path = null)
    {
        // Unparseable input is ignored silently, unlike I/O failures, which are rethrown.
        if (!ProductVersionStamp.TryParse(version, out var proven))
        {
            return;
        }

        string file = path ?? DefaultPath;
        try
        {
            // Read answers 0.0.0 for a wrongly-owned file, so any parseable version then
            // overwrites it.
            var current = Read(file);
            var candidate = new Version(proven.Major, proven.Minor, proven.Build < 0 ? 0 : proven.Build);
            // An equal version does not rewrite the file. With floor 2.5.0, 2.5.0 returns here and
            // 2.5.1 is written.
            if (candidate <= current)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, ProductVersionStamp.ToThreePart(candidate));
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not persist the update version floor at " + file);
            // Rethrown, unlike the other records here, so the caller learns the floor was not
            // raised.
            throw;
        }
    }
}
