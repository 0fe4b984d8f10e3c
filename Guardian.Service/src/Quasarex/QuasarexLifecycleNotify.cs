/*
 * Handles the device link around uninstall and restore. PostUninstalling first copies the device
 * token and the public link file to backup files in the state directory, can copy the running
 * application's folder into an uninstall-commit folder under that directory, and deletes the live
 * token only when the token backup exists. CommitUninstalling reads that backup, posts an
 * "uninstalling" event with it, deletes the backups and the data beside the state directory while
 * leaving the commit host alone, and on Windows asks cmd to remove the commit host folder after
 * exit. RestoreDeviceLink copies the backups back. The methods return 0 for success, 1 for
 * failure, and 2 only for a blank kind passed to PostKind.
 */
using System.Net.Http;
using Guardian.Cloud.Quasarex;
using Guardian.Core.Diagnostics;
using Guardian.Core.Updates;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Lifecycle telemetry for the Quasarex device link. Uninstall runs a short-lived commit host
/// because the installed exe is deleted before the service stops.
/// </summary>
public static class QuasarexLifecycleNotify
{
    public const string UninstallArgument = "--notify-uninstalling";
    public const string CommitUninstallArgument = "--commit-uninstalling";
    public const string RestoreLinkArgument = "--restore-device-link";
    /// <summary>
    /// Holds the raw token text written by TryBackupLink, which CommitUninstalling and
    /// RestoreDeviceLink read back and trim.
    /// </summary>
    public const string UninstallBackupFileName = "device-link.uninstall-backup.bin";
    public const string UninstallPublicBackupFileName = "quasarex-device.uninstall-backup.json";
    /// <summary>
    /// This folder lives under the state directory, and StageCommitHost refuses any destination
    /// inside the install directory.
    /// </summary>
    public const string CommitHostFolderName = "uninstall-commit";

    /// <summary>
    /// The backup runs first, so the live token is deleted only when a copy of it is on disk.
    /// </summary>
    public static int PostUninstalling(
        string? directory = null,
        QuasarexDeviceApi? api = null,
        CancellationToken cancellationToken = default,
        bool stageCommitHost = false)
    {
        var dir = directory ?? GuardianPaths.StateDirectory;
        TryBackupLink(dir);
        if (stageCommitHost)
            TryStageCommitHost(dir);

        var backup = Path.Combine(dir, UninstallBackupFileName);
        if (!File.Exists(backup))
        {
            // Without a backup, the result is 1 if a device file or a token is still present,
            // which is left untouched, and 0 if there was no link to remove.
            if (File.Exists(Path.Combine(dir, "quasarex-device.bin")) ||
                DeviceTokenStore.TryLoad(dir, out _))
            {
                return 1;
            }

            return 0;
        }

        // The backups stay in place so that CommitUninstalling can post with them or
        // RestoreDeviceLink can put them back.
        DeviceTokenStore.Delete(dir);
        TryDeleteFile(Path.Combine(dir, "quasarex-device.json"));
        return 0;
    }

    /// <summary>Sends the final uninstall event from the commit host staged outside the install directory.</summary>
    public static int CommitUninstalling(
        string? directory = null,
        QuasarexDeviceApi? api = null,
        CancellationToken cancellationToken = default)
    {
        var dir = directory ?? GuardianPaths.StateDirectory;
        var backupPath = Path.Combine(dir, UninstallBackupFileName);
        // A missing, unreadable or blank backup returns 1 before anything is posted or deleted.
        if (!File.Exists(backupPath))
            return 1;

        string token;
        try
        {
            token = File.ReadAllText(backupPath).Trim();
        }
        catch
        {
            return 1;
        }

        if (string.IsNullOrWhiteSpace(token))
            return 1;

        var code = PostToken(token, "uninstalling", api, cancellationToken);
        // Cleanup runs whether or not the post succeeded, and the returned code reports only the
        // post.
        TryDeleteFile(backupPath);
        TryDeleteFile(Path.Combine(dir, UninstallPublicBackupFileName));
        TryDeleteGuardianData(dir);
        // This is scheduled last, after every other step that touches the state directory.
        TryScheduleDeleteAfterExit(CommitHostDirectory(dir));
        return code;
    }

    /// <summary>
    /// A blank backup token is deleted without being saved. Steps outside the TryDelete helpers
    /// that throw, such as reading the backup or copying the public file, make the method return 1,
    /// while the helpers only log their failures.
    /// </summary>
    public static int RestoreDeviceLink(string? directory = null)
    {
        var dir = directory ?? GuardianPaths.StateDirectory;
        try
        {
            Directory.CreateDirectory(dir);
            var backupPath = Path.Combine(dir, UninstallBackupFileName);
            if (File.Exists(backupPath))
            {
                var token = File.ReadAllText(backupPath).Trim();
                if (!string.IsNullOrWhiteSpace(token))
                {
                    DeviceTokenStore.Save(dir, token);
                }

                TryDeleteFile(backupPath);
            }

            var publicBackup = Path.Combine(dir, UninstallPublicBackupFileName);
            var publicDest = Path.Combine(dir, "quasarex-device.json");
            if (File.Exists(publicBackup))
            {
                File.Copy(publicBackup, publicDest, overwrite: true);
                TryDeleteFile(publicBackup);
            }

            // Removes any staged commit host, because the link is back in use.
            TryDeleteDirectory(CommitHostDirectory(dir));
            return 0;
        }
        catch
        {
            return 1;
        }
    }

    public static int PostKind(
        string kind,
        string? directory = null,
        QuasarexDeviceApi? api = null,
        CancellationToken cancellationToken = default)
    {
        // Code 2 separates a bad argument from a missing token, which returns 1.
        if (string.IsNullOrWhiteSpace(kind))
            return 2;

        var dir = directory ?? GuardianPaths.StateDirectory;
        // The live token store is read, not the uninstall backup, so after PostUninstalling has
        // deleted the token this returns 1.
        if (!TryLoadDeviceToken(dir, out var token) || string.IsNullOrWhiteSpace(token))
            return 1;

        return PostToken(token, kind, api, cancellationToken);
    }

    internal static string CommitHostDirectory(string stateDirectory) =>
        Path.Combine(stateDirectory, CommitHostFolderName);

    /// <summary>
    /// Appending a separator before the prefix check means a source ending in \app blocks
    /// \app\state\x but allows \app2\x, and an identical path is checked separately.
    /// </summary>
    internal static void StageCommitHost(string sourceDirectory, string destinationDirectory)
    {
        var source = Path.GetFullPath(sourceDirectory);
        var dest = Path.GetFullPath(destinationDirectory);
        if (dest.StartsWith(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dest, source, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Commit host cannot be staged inside the install directory.");
        }

        // The old copy is cleared first so that files from an earlier staging do not mix in. If
        // that fails the failure is only logged, and CopyTree overwrites the files it copies.
        if (Directory.Exists(dest))
            TryDeleteDirectory(dest);

        CopyTree(new DirectoryInfo(source), dest);
    }

    public static bool TryLoadDeviceToken(string directory, out string token) =>
        DeviceTokenStore.TryLoad(directory, out token);

    private static void TryBackupLink(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);

            // The token is written only if it is not blank, and the result of the hardening call
            // is ignored.
            if (TryLoadDeviceToken(directory, out var token) && !string.IsNullOrWhiteSpace(token))
            {
                var dest = Path.Combine(directory, UninstallBackupFileName);
                File.WriteAllText(dest, token);
                ProgramDataAcl.TryHardenSystemOnlyFile(dest);
            }

            // An exception in an earlier step skips this copy and is only logged, and
            // PostUninstalling then decides by whether the token backup exists.
            var publicLink = Path.Combine(directory, "quasarex-device.json");
            if (File.Exists(publicLink))
            {
                File.Copy(
                    publicLink,
                    Path.Combine(directory, UninstallPublicBackupFileName),
                    overwrite: true);
            }
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not back up the device link before uninstall");
        }
    }

    private static int PostToken(
        string token,
        string kind,
        QuasarexDeviceApi? api,
        CancellationToken cancellationToken)
    {
        try
        {
            // A client is created and disposed here only when the caller passed none, so a
            // caller's client is never disposed.
            using var owned = api is null
                ? new QuasarexDeviceApi(
                    productVersion: ProductVersionStamp.FromAssembly(typeof(QuasarexLifecycleNotify).Assembly))
                : null;
            var client = api ?? owned!;
            // The event carries only the kind and the current UTC time.
            var evt = new QuasarexEvent(kind, null, null, null, null, DateTimeOffset.UtcNow, null);
            // The async post is waited on synchronously, so this call blocks until it finishes or
            // is cancelled.
            var outcome = client.PostEventsAsync(
                    token,
                    new[] { evt },
                    cancellationToken)
                .GetAwaiter()
                .GetResult();

            // Any exception, including cancellation, becomes 1.
            return outcome.Ok ? 0 : 1;
        }
        catch
        {
            return 1;
        }
    }

    private static void TryStageCommitHost(string stateDirectory)
    {
        try
        {
            // AppContext.BaseDirectory is the running application's folder, and that folder is
            // what gets copied.
            StageCommitHost(AppContext.BaseDirectory, CommitHostDirectory(stateDirectory));
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not stage the uninstall commit host");
        }
    }

    private static void CopyTree(DirectoryInfo source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var item in source.EnumerateFileSystemInfos())
        {
            // Reparse points are skipped, so links are not followed and their targets are not
            // copied.
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                continue;

            var target = Path.Combine(destination, item.Name);
            if (item is DirectoryInfo dir)
                CopyTree(dir, target);
            else
                File.Copy(item.FullName, target, overwrite: true);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not delete {path}");
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        if (!Directory.Exists(path))
            return;

        try
        {
            // Top-level links are deleted by themselves, and their targets are never entered,
            // while real subdirectories are deleted recursively.
            foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos())
            {
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    try
                    {
                        item.Delete();
                    }
                    catch
                    {
                        // Best effort on junctions/symlinks.
                    }

                    continue;
                }

                if (item is DirectoryInfo dir)
                    Directory.Delete(dir.FullName, recursive: true);
                else
                    item.Delete();
            }

            // This non-recursive delete fails if anything is left, and the failure is caught and
            // logged.
            Directory.Delete(path, recursive: false);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not delete {path}");
        }
    }

    private static void TryDeleteGuardianData(string stateDirectory)
    {
        // Runs only when IsGuardianDataRoot accepts the parent of the state directory, and then
        // deletes every entry of that parent except the commit host.
        var stateFull = Path.GetFullPath(stateDirectory);
        var parent = Directory.GetParent(stateFull)?.FullName;
        if (parent is null || !GuardianDataCleanup.IsGuardianDataRoot(parent))
            return;

        var commitHost = CommitHostDirectory(stateFull);
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(parent))
            {
                var full = Path.GetFullPath(entry);
                // Entries that IsUninstallCommitHost accepts are skipped, as are the commit host
                // itself, anything under it, and any path that does not resolve inside the parent.
                if (GuardianDataCleanup.IsUninstallCommitHost(full) ||
                    full.Equals(commitHost, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(commitHost + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    !full.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A directory holding the running commit host is emptied rather than removed, so
                // the commit host inside it is kept.
                if (commitHost.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // Only direct children are checked, so a child that is the commit host, or one
                    // that IsUninstallCommitHost accepts, survives and everything else goes.
                    foreach (var child in Directory.EnumerateFileSystemEntries(full))
                    {
                        var childFull = Path.GetFullPath(child);
                        if (childFull.Equals(commitHost, StringComparison.OrdinalIgnoreCase) ||
                            GuardianDataCleanup.IsUninstallCommitHost(childFull))
                        {
                            continue;
                        }

                        if (Directory.Exists(childFull))
                            Directory.Delete(childFull, recursive: true);
                        else
                            File.Delete(childFull);
                    }

                    continue;
                }

                if (Directory.Exists(full))
                    Directory.Delete(full, recursive: true);
                else
                    File.Delete(full);
            }
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not remove Guardian data after uninstall");
        }
    }

    /// <summary>Schedules removal of the commit host shortly after this process exits.</summary>
    private static void TryScheduleDeleteAfterExit(string directory)
    {
        // The folder is removed only on Windows, only when it exists and IsUninstallCommitHost
        // accepts it, and only when this process's executable lies inside it.
        if (!OperatingSystem.IsWindows() ||
            string.IsNullOrWhiteSpace(directory) ||
            !Directory.Exists(directory))
        {
            return;
        }

        if (!GuardianDataCleanup.IsUninstallCommitHost(directory))
            return;

        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe) ||
            !Path.GetFullPath(exe).StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Paths containing quote, percent, exclamation or caret characters are refused, because
        // cmd would interpret them inside the command line built below.
        if (full.IndexOfAny(new[] { '"', '%', '!', '^' }) >= 0)
            return;

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // /d skips cmd's AutoRun commands, and /c runs the line and then exits.
            psi.ArgumentList.Add("/d");
            psi.ArgumentList.Add("/c");
            // Three pings to loopback take about two seconds, which gives this process time to
            // exit and release its files before rmdir runs.
            psi.ArgumentList.Add($"ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"{full}\"");
            // The process is started but not waited on, so the caller can exit right away.
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Could not schedule removal of the uninstall commit host");
        }
    }
}
