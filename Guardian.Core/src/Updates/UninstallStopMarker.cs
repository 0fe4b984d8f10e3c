using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// The uninstall-in-progress flag, written by the installer before it stops the service so the stop
/// is reported as an uninstall. Like <see cref="UpdateStopMarker"/>, a marker older than
/// <see cref="StaleAfter"/> is a leftover and is removed by IsSet.
/// </summary>
public static class UninstallStopMarker
{
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    public static string DefaultPath =>
        Path.Combine(ProgramDataAcl.ProtectedRoot, "updates", "uninstall-stop-in-progress.flag");

    public static void Write(string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            ProgramDataAcl.TryHardenSystemAdministratorsOnlyFile(file);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Uninstall stop marker was not written; the stop may be reported as service_stop");
        }
    }

    public static bool IsSet(string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            if (!File.Exists(file))
            {
                return false;
            }

            // An unreadable stamp still counts as set; a stale one is removed.
            if (DateTimeOffset.TryParse(File.ReadAllText(file).Trim(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var written)
                && DateTimeOffset.UtcNow - written > StaleAfter)
            {
                Clear(file);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Uninstall stop marker check failed");
            return false;
        }
    }

    public static void Clear(string? path = null) => UpdateStopMarker.Clear(path ?? DefaultPath);
}
