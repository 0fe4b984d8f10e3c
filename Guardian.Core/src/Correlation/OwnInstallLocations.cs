/*
 * Holds seven directory paths: the Guardian install folder, its update-runner folder and
 * uninstall-commit state folder, plus the Windows system, SysWOW64, servicing and WinSxS folders.
 * CreateDefault resolves them from the running system on Windows. On other hosts it falls back to
 * fixed drive-C paths with the same layout. Once built, an instance cannot change.
 */
namespace Guardian.Core.Correlation;

public sealed class OwnInstallLocations
{
    /// <summary>
    /// Both branches pass paths in the constructor's order; swapping two arguments would mislabel a
    /// directory without any error.
    /// </summary>
    public static OwnInstallLocations CreateDefault()
    {
        if (OperatingSystem.IsWindows())
        {
            // ProgramFiles follows the process bitness, so a 32-bit process on 64-bit Windows gets
            // the x86 Program Files folder.
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return new OwnInstallLocations(
                Path.Combine(programFiles, "QuasaRex", "Guardian"),
                Path.Combine(programData, "QuasaRex", "Guardian", "updates", "runner"),
                Environment.SystemDirectory,
                Path.Combine(windows, "SysWOW64"),
                Path.Combine(windows, "servicing"),
                Path.Combine(windows, "WinSxS"),
                Path.Combine(programData, "QuasaRex", "Guardian", "state", "uninstall-commit"));
        }
        // These literals mirror the Windows branch entry for entry, so callers see the same shape
        // off Windows.
        return new OwnInstallLocations(
            @"C:\Program Files\QuasaRex\Guardian",
            @"C:\ProgramData\QuasaRex\Guardian\updates\runner",
            @"C:\Windows\System32",
            @"C:\Windows\SysWOW64",
            @"C:\Windows\servicing",
            @"C:\Windows\WinSxS",
            @"C:\ProgramData\QuasaRex\Guardian\state\uninstall-commit");
    }

    /// <summary>
    /// Values are stored exactly as given, with no normalizing and no null or separator checks.
    /// </summary>
    public OwnInstallLocations(
        string guardianDirectory,
        string updateRunnerDirectory,
        string systemDirectory,
        string sysWow64Directory,
        string servicingDirectory,
        string winSxSDirectory,
        string uninstallCommitDirectory)
    {
        GuardianDirectory = guardianDirectory;
        UpdateRunnerDirectory = updateRunnerDirectory;
        SystemDirectory = systemDirectory;
        SysWow64Directory = sysWow64Directory;
        ServicingDirectory = servicingDirectory;
        WinSxSDirectory = winSxSDirectory;
        UninstallCommitDirectory = uninstallCommitDirectory;
    }

    public string GuardianDirectory { get; }
    public string UpdateRunnerDirectory { get; }
    public string SystemDirectory { get; }
    public string SysWow64Directory { get; }
    public string ServicingDirectory { get; }
    public string WinSxSDirectory { get; }
    public string UninstallCommitDirectory { get; }
}
