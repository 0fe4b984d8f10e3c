/*
 * Decides whether a process, from its path and signer, belongs to one of three known platform
 * groups: listed Windows components, Google updaters or Microsoft updaters. Each group needs the
 * file name, the matching TrustedInstallPath directory check and the signer check to agree, so a
 * familiar name in an odd folder or with another signer is not ordinary.
 */
namespace Guardian.Core.Correlation;

using TrustedInstallPath = Models.TrustedInstallPath;

public static class OrdinaryPlatformActivity
{
    /// <summary>
    /// Case-insensitive, so a name reported in any casing still matches.
    /// </summary>
    private static readonly HashSet<string> WindowsComponents = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe",
        "RuntimeBroker.exe",
        "dllhost.exe",
        "taskhostw.exe",
        "conhost.exe",
        "UIEOrchestratorStub.exe",
        "SearchProtocolHost.exe",
        "SearchFilterHost.exe",
        "SearchIndexer.exe",
        "MoUsoCoreWorker.exe",
        "TiWorker.exe",
        "TrustedInstaller.exe",
        "MusNotification.exe",
        "MusNotificationUx.exe",
        "SIHClient.exe",
        "WmiPrvSE.exe",
        "UsoClient.exe",
        "wuauclt.exe",
        "MpCmdRun.exe"
    };

    public static bool IsOrdinary(string? path, string? commandLine = null, string? signer = null)
    {
        var fileName = FileName(path);
        // A blank path, a path ending in a separator, or a blank signer is rejected at once, so an
        // unsigned process is never ordinary.
        if (fileName is null || string.IsNullOrWhiteSpace(signer)) { return false; }
        var trustedPath = TrustedInstallPath.ForThisPc();

        // Groups are tried in order and the first full match wins.
        if (WindowsComponents.Contains(fileName)
            && trustedPath.IsWindowsComponentDirectory(path)
            && TrustedInstallPath.SignedBy(signer, "Microsoft"))
        {
            return true;
        }

        if (IsGoogleUpdaterFile(fileName)
            && trustedPath.IsGoogleUpdaterDirectory(path)
            && TrustedInstallPath.SignedBy(signer, "Google"))
        {
            return true;
        }

        // The last group's result is returned directly, so a miss here means false.
        return IsMicrosoftUpdaterFile(fileName)
            && trustedPath.IsMicrosoftUpdaterDirectory(path)
            && TrustedInstallPath.SignedBy(signer, "Microsoft");
    }

    private static bool IsGoogleUpdaterFile(string fileName)
        => fileName.Equals("updater.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("GoogleUpdate.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("GoogleUpdateSetup.exe", StringComparison.OrdinalIgnoreCase);

    private static bool IsMicrosoftUpdaterFile(string fileName)
        => fileName.Equals("MicrosoftEdgeUpdate.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("OneDriveStandaloneUpdater.exe", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("OfficeClickToRun.exe", StringComparison.OrdinalIgnoreCase);

    private static string? FileName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) { return null; }
        // Whichever separator comes last is used, so mixed forms work: "C:\Windows/svchost.exe"
        // gives "svchost.exe". With no separator the whole path counts as the name.
        var separator = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        var fileName = separator < 0 ? path : path[(separator + 1)..];
        // A trailing separator leaves an empty tail, which is treated as no name.
        return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
    }
}
