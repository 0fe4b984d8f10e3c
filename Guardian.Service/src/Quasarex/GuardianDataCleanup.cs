namespace Guardian.Service.Quasarex;

/// <summary>
/// Guards for the uninstall data sweep: it runs only on the service's own data root and never removes
/// the commit host it runs from.
/// </summary>
public static class GuardianDataCleanup
{
    public static bool IsGuardianDataRoot(string path) => SamePath(path, GuardianPaths.ProgramDataRoot);

    public static bool IsUninstallCommitHost(string path) =>
        SamePath(path, QuasarexLifecycleNotify.CommitHostDirectory(GuardianPaths.StateDirectory));

    private static bool SamePath(string a, string b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
