using System.Runtime.Versioning;
using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// Durable app_updated dedupe. The marker records the version whose update completed, so a successor
/// service emits the upgrade row only once.
///
/// Only the consuming side removes the marker, and only when it matches the running version; a marker
/// for any other release stays in place.
/// </summary>
public static class UpdateCompletionMarker
{
    /// <summary>
    /// Lives under ProgramData, so a successor service on the same machine finds the marker written
    /// by the earlier one.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuasaRex", "Guardian", "state", "pending-app-updated.txt");

    public static void WriteSucceeded(string version, string? path = null)
    {
        // A blank version is dropped without writing, so an existing marker stays as it is.
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        try
        {
            string file = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Overwrites any earlier marker, so only the latest completed version is remembered.
            // Trimmed to match the trimmed read in TryConsumeIfMatches.
            File.WriteAllText(file, version.Trim());
        }
        catch (Exception ex)
        {
            // A failed write is logged, not thrown; the successor then finds no marker and returns
            // null.
            GuardianDiag.Warning(ex, "Failed to record app_updated marker for " + version.Trim());
        }
    }

    /// <summary>
    /// TryConsumeIfMatches returns the marker version when it is the same release as the running one, or null for
    /// any other case. A matching marker is removed; any other marker remains.
    /// </summary>
    public static string? TryConsumeIfMatches(string runningVersion, string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }

            // A marker under an unexpected owner is ignored AND left in place: deleting it would let a
            // standard-user-writable file erase an actual upgrade's recorded version and repost the transition.
            if (OperatingSystem.IsWindows() && !ProgramDataAcl.CanLoad(file))
            {
                return null;
            }

            string text = File.ReadAllText(file).Trim();
            if (!ProductVersionStamp.IsSameRelease(text, runningVersion))
            {
                return null;
            }

            // Deleting before returning makes a second call for the same release return null. If
            // Delete throws, the catch returns null and the marker stays for a later start.
            File.Delete(file);
            return text;
        }
        catch
        {
            return null;
        }
    }
}
