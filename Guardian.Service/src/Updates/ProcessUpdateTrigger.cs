/*
 * Launches the updater executable as a separate process for one offer and reports whether a
 * process started. It checks the failed-version list and whether the executable exists, passes
 * each manifest field as its own argument, and returns without waiting. No work is asynchronous;
 * results come back as completed tasks.
 */
using System.Diagnostics;
using System.Globalization;
using Guardian.Core.Updates;

namespace Guardian.Service.Updates;

/// <summary>
/// Starts Guardian.Updater from the service's own folder (the install folder) for one offer and does
/// not wait: the updater stops and restarts the service itself. A version that failed before is skipped.
/// </summary>
public sealed class ProcessUpdateTrigger : IUpdateTrigger
{
    private readonly ILogger<ProcessUpdateTrigger> _logger;
    private readonly string _updaterPath;

    public ProcessUpdateTrigger(ILogger<ProcessUpdateTrigger> logger, string? updaterPath = null)
    {
        _logger = logger;
        // The default sits beside the running service, with the .exe suffix only on Windows.
        _updaterPath = updaterPath
            ?? Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Guardian.Updater.exe" : "Guardian.Updater");
    }

    public Task<bool> TriggerAsync(UpdateManifest manifest, string currentVersion, CancellationToken cancellationToken)
    {
        if (UpdateFailedVersions.Contains(manifest.Version))
        {
            _logger.LogWarning("Update {Version} skipped: it failed before", manifest.Version);
            return Task.FromResult(false);
        }
        if (!File.Exists(_updaterPath))
        {
            _logger.LogWarning("Update {Version} not started: no updater at {Path}", manifest.Version, _updaterPath);
            return Task.FromResult(false);
        }

        var start = new ProcessStartInfo(_updaterPath)
        {
            UseShellExecute = false,
        };
        // ArgumentList keeps each value a separate argument, so a value with spaces is not split;
        // size is written with invariant digits.
        foreach (var argument in new[] { "--version", manifest.Version, "--url", manifest.Url, "--sha256", manifest.Sha256Hex,
            "--size", manifest.Size.ToString(CultureInfo.InvariantCulture), "--current", currentVersion })
            start.ArgumentList.Add(argument);
        // Disposing the Process object releases only this side's handle; the updater keeps
        // running.
        using var process = Process.Start(start);
        _logger.LogInformation("Updater started for {Version} (current {Current}) pid={Pid}", manifest.Version, currentVersion, process?.Id);
        // A null from Process.Start counts as not started, so the caller does not record the
        // version as handed off.
        return Task.FromResult(process is not null);
    }
}
