using Guardian.Core.Updates;

namespace Guardian.Updater;

/// <summary>
/// Default folders. Everything the updater writes lies under ProgramDataAcl.ProtectedRoot\updates,
/// where the service looks for the stop marker's package and the failed-versions list.
/// </summary>
public static class InstallLayout
{
    public static string ProgramFilesRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuasaRex", "Guardian");

    public static string UpdatesDirectory => Path.Combine(ProgramDataAcl.ProtectedRoot, "updates");

    public static string UpdateStagingDirectory => Path.Combine(UpdatesDirectory, "staging");

    public static string UpdateBackupDirectory => Path.Combine(UpdatesDirectory, "backup");
}
