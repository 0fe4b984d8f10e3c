/*
 * Carries out each IUpdateActions step on the local machine: the package is streamed to a staging
 * folder, the service is stopped and client processes killed, the install folder is copied into a
 * timestamped backup, msiexec installs silently, the service is started again, the service
 * binary's file version is checked, and a backup can be copied back. The methods share only the
 * injected HttpClient and keep no state between calls, so the order of steps is left entirely to
 * the caller.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Guardian.Core.Ipc;
using Guardian.Core.Updates;

namespace Guardian.Updater;

/// <summary>
/// The real update steps: HTTP download, service stop/start, agent and desktop kill, copy-based backup,
/// msiexec and the installed service's file version. Stopping and starting run on Windows only;
/// elsewhere the install throws, so the rollback path runs.
/// </summary>
public sealed class WindowsUpdateActions : IUpdateActions
{
    /// <summary>
    /// Both stop and start address the service by this name, so it must match the installed
    /// service.
    /// </summary>
    private const string ServiceName = "QuasarexGuardian";
    /// <summary>
    /// Upper bound for each WaitForStatus call; if the service has not reached the state by then,
    /// WaitForStatus throws a timeout exception instead of returning.
    /// </summary>
    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Names without the .exe extension, as Process.GetProcessesByName expects.
    /// </summary>
    private static readonly string[] ClientProcesses = ["Guardian.Agent", "Guardian.Desktop"];
    /// <summary>
    /// Supplied by the caller; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public WindowsUpdateActions(HttpClient http)
    {
        _http = http;
    }

    public async Task<string> DownloadAsync(UpdateManifest manifest, string stagingDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stagingDirectory);
        // LocalPath drops the query, so a URL ending in /pkg/Guardian.msi?sig=x gives
        // Guardian.msi; a URL ending in a slash gives an empty name, and the fallback "package" is
        // used.
        string name = Path.GetFileName(new Uri(manifest.Url).LocalPath);
        string path = Path.Combine(stagingDirectory, name.Length > 0 ? name : "package");
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
        // than buffered in memory.
        using var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws here, before any file is created in the staging folder.
        response.EnsureSuccessStatusCode();
        // File.Create overwrites an existing file of the same name from an earlier download.
        await using var file = File.Create(path);
        // If the copy is cancelled or fails, the partly written file stays at path; it is not
        // removed here.
        await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        return path;
    }

    public Task StopProtectedProcessesAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            using var service = new ServiceController(ServiceName);
            // Stop is skipped when the service is already stopped or stopping; in both cases the
            // wait below still runs.
            if (service.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
            {
                service.Stop();
            }

            // Waiting even for a service that was already stopping makes sure the kill loop only
            // runs once the service is down.
            service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWait);
            foreach (var name in ClientProcesses)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        // Errors from Kill are swallowed, so a process that exited meanwhile does
                        // not fail the step; there is no WaitForExit afterwards, so a killed
                        // process may still be closing when this returns.
                        try { process.Kill(); } catch { }
                    }
                }
            }
        }

        // Off Windows nothing is stopped and the step completes as a success.
        return Task.CompletedTask;
    }

    public Task<string> CreateBackupAsync(string installDirectory, string backupDirectory, CancellationToken cancellationToken)
    {
        // The format yields 17 digits down to the millisecond, so backup folder names sort in time
        // order; two calls within the same millisecond would write into one folder.
        string backup = Path.Combine(backupDirectory, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        // Runs synchronously on the calling thread and never checks cancellationToken.
        CopyTree(installDirectory, backup);
        return Task.FromResult(backup);
    }

    public async Task ApplyPackageAsync(string packagePath, string installDirectory, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("msiexec_unavailable: Windows Installer runs on Windows only");
        }

        // The full path under the system directory is used rather than relying on PATH;
        // ArgumentList quotes each item as needed, so a packagePath with spaces stays one
        // argument; /qn hides all UI and /norestart keeps msiexec from rebooting.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/i", packagePath, "/qn", "/norestart" },
        };
        using var msiexec = Process.Start(start)!;
        // Cancelling ends this wait with OperationCanceledException but does not kill msiexec,
        // which keeps running.
        await msiexec.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // 1618: another installation is running. 3010: installed, a reboot is pending.
        if (msiexec.ExitCode == 1618)
        {
            // Gets its own msiexec_busy prefix, distinct from the general msiexec_failed below.
            throw new InvalidOperationException("msiexec_busy: another installation is in progress");
        }

        // 3010 counts as success; the pending reboot is not triggered here because of /norestart.
        if (msiexec.ExitCode is not (0 or 3010))
        {
            throw new InvalidOperationException($"msiexec_failed: exit code {msiexec.ExitCode}");
        }
    }

    public Task StartProtectedProcessesAsync(CancellationToken cancellationToken)
    {
        // The service starts the agent in each session itself.
        if (OperatingSystem.IsWindows())
        {
            using var service = new ServiceController(ServiceName);
            // Running: nothing is done. StartPending: only the wait runs. Any other status: Start
            // is called, then the wait.
            if (service.Status != ServiceControllerStatus.Running)
            {
                if (service.Status != ServiceControllerStatus.StartPending)
                {
                    service.Start();
                }

                service.WaitForStatus(ServiceControllerStatus.Running, ServiceWait);
            }
        }

        return Task.CompletedTask;
    }

    public Task ConfirmInstalledVersionAsync(string version, string installDirectory, CancellationToken cancellationToken)
    {
        // Reads FileVersion from the service executable's version resource; it is null when the
        // file has no version, and GetVersionInfo throws if the file is missing.
        string? installed = FileVersionInfo.GetVersionInfo(Path.Combine(installDirectory, PipeServerAttestation.ServiceFileName)).FileVersion;
        if (!ProductVersionStamp.IsSameRelease(installed, version))
        {
            // A null installed version shows as "none" in the message.
            throw new InvalidOperationException($"version_mismatch: installed {installed ?? "none"}, expected {version}");
        }

        return Task.CompletedTask;
    }

    public Task RestoreBackupAsync(string backupPath, string installDirectory, CancellationToken cancellationToken)
    {
        // Copies over the existing folder; files the failed install added that are not in the
        // backup stay in place, because CopyTree never deletes.
        CopyTree(backupPath, installDirectory);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recursive copy by relative path, e.g. from\x\y.dll becomes to\x\y.dll. Every subfolder is
    /// created first, empty ones included, so each File.Copy target folder exists; files already in
    /// the target are overwritten, and extra files there are kept.
    /// </summary>
    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        }

        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
        }
    }
}
