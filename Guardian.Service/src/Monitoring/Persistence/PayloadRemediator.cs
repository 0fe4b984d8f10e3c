/*
 * Deletes a file and first puts its path under a PostRemediationWatch, so the path stays watched
 * whether or not the delete works. Remediate checks the path, registers the watch, then checks,
 * deletes and re-checks the file, and returns the outcome as a RemediationResult.
 */
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Monitoring.Persistence;

public sealed record RemediationResult(string Path, bool Deleted, bool WatchRegistered, string? Error = null);

public sealed class PayloadRemediator : IPayloadRemediator
{
    private readonly PostRemediationWatch _watch;
    private readonly ILogger<PayloadRemediator> _logger;
    private readonly Func<string, bool> _fileExists;
    private readonly Action<string> _deleteFile;

    public PayloadRemediator(
        PostRemediationWatch watch,
        ILogger<PayloadRemediator> logger,
        Func<string, bool>? fileExists = null,
        Action<string>? deleteFile = null)
    {
        _watch = watch;
        _logger = logger;
        // File-system access goes through these delegates so callers can replace the real
        // File.Exists and File.Delete.
        _fileExists = fileExists ?? File.Exists;
        _deleteFile = deleteFile ?? File.Delete;
    }

    public RemediationResult Remediate(string path, Guid? priorEventId = null, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new RemediationResult(path ?? "", false, false, "empty_path");

        // The watch is registered before the delete is tried, so a failed delete still leaves the
        // path watched.
        _watch.Watch(path, priorEventId, now);
        _logger.LogInformation(
            "Post-remediation watch registered for {Path} prior={Prior}",
            path,
            priorEventId);

        var deleted = false;
        string? error = null;

        try
        {
            if (_fileExists(path))
            {
                _deleteFile(path);
                // Success is judged by checking the file again after the call, not by the call
                // returning without an exception.
                deleted = !_fileExists(path);
                if (!deleted)
                    error = "delete_did_not_remove_file";
            }
            else
            {
                // A file that is already gone counts as deleted, with no error.
                deleted = true;
            }
        }
        catch (Exception ex)
        {
            // Any exception leaves deleted false and puts its message in Error, while the result
            // still reports the watch as registered.
            error = ex.Message;
            _logger.LogWarning(ex, "Remediation delete failed for {Path}; watch remains active", path);
        }

        return new RemediationResult(path, deleted, true, error);
    }
}
