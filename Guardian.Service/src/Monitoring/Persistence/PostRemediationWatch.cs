/*
 * Detects files that vanish and then come back, keeping a case-insensitive table of watched paths
 * and checking whether each one exists on every Poll. Watch and ObserveInterestingPath register
 * paths; Poll moves each entry from present to vanished, reports a return once as a
 * ReappearObservation, and removes expired entries after the scan. The existence check and the
 * current time can both be injected, so tests can drive the states directly.
 */
using System.Collections.Concurrent;

namespace Guardian.Service.Monitoring.Persistence;

/// <summary>
/// Tracks paths that vanished after remediation and reports when they reappear within the watch horizon.
/// </summary>
public sealed class PostRemediationWatch
{
    public static readonly TimeSpan DefaultReappearWindow = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan DefaultWatchHorizon = TimeSpan.FromMinutes(5);

    private readonly TimeSpan _reappearWindow;
    private readonly TimeSpan _watchHorizon;
    private readonly Func<string, bool> _fileExists;
    private readonly ConcurrentDictionary<string, WatchedPath> _watched = new(StringComparer.OrdinalIgnoreCase);

    public PostRemediationWatch(
        TimeSpan? reappearWindow = null,
        TimeSpan? watchHorizon = null,
        Func<string, bool>? fileExists = null)
    {
        _reappearWindow = reappearWindow ?? DefaultReappearWindow;
        _watchHorizon = watchHorizon ?? DefaultWatchHorizon;
        // The check may throw; Poll treats a throw the same as a missing file.
        _fileExists = fileExists ?? File.Exists;
    }

    public TimeSpan ReappearWindow => _reappearWindow;

    public void Watch(string path, Guid? priorEventId = null, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var at = now ?? DateTimeOffset.UtcNow;
        // Re-registering resets the registration time and the Emitted flag, keeps any recorded
        // VanishedAt, and keeps the old prior id when no new one is given.
        _watched.AddOrUpdate(
            path,
            _ => new WatchedPath(path, priorEventId, at, null, false),
            (_, existing) => existing with
            {
                PriorEventId = priorEventId ?? existing.PriorEventId,
                RegisteredAt = at,
                Emitted = false
            });
    }

    public void ObserveInterestingPath(string path, Guid? priorEventId = null, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Only paths the classifier marks as payload origins, or paths containing a "\Startup\"
        // segment, are watched; all others are ignored.
        if (!SuspiciousHostPathClassifier.IsPayloadOriginPath(path)
            && !path.Contains("\\Startup\\", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Watch(path, priorEventId, now);
    }

    public IReadOnlyList<ReappearObservation> Poll(DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        var observations = new List<ReappearObservation>();
        var expired = new List<string>();

        foreach (var (path, state) in _watched)
        {
            var exists = false;
            try
            {
                exists = _fileExists(path);
            }
            catch
            {
                exists = false;
            }

            // After a report the entry lingers until the horizon has passed since registration,
            // blocking a second report unless Watch re-arms it.
            if (state.Emitted)
            {
                if (at - state.RegisteredAt > _watchHorizon)
                {
                    expired.Add(path);
                }

                continue;
            }

            if (!exists)
            {
                // The first poll that finds the file missing records the vanish time; a file still
                // missing once the horizon has passed since then is expired.
                if (state.VanishedAt is null)
                {
                    _watched[path] = state with { VanishedAt = at };
                }
                else if (at - state.VanishedAt.Value > _watchHorizon)
                {
                    expired.Add(path);
                }

                continue;
            }

            // A file that is present and was never seen missing has nothing to report.
            if (state.VanishedAt is not { } vanishedAt)
            {
                continue;
            }

            var gone = at - vanishedAt;
            // A return seen under one second after the vanish is skipped and keeps its vanish
            // time, so a later poll can still report it.
            if (gone < TimeSpan.FromSeconds(1))
            {
                continue;
            }

            // Example with the 5-minute default: vanished at 10:00:00 and seen again at 10:00:30
            // gives gone = 30 s, which is reported; seen again at 10:06:00 it expires without a
            // report.
            if (gone <= _watchHorizon)
            {
                observations.Add(new ReappearObservation(
                    path,
                    vanishedAt,
                    at,
                    state.PriorEventId,
                    gone));
                // Clearing VanishedAt moves the entry into the reported state handled at the top
                // of the loop.
                _watched[path] = state with { Emitted = true, VanishedAt = null };
            }
            else
            {
                expired.Add(path);
            }
        }

        // Expired entries are removed after the scan rather than during it.
        foreach (var path in expired)
        {
            _watched.TryRemove(path, out _);
        }

        return observations;
    }

    public int WatchedCount => _watched.Count;

    private sealed record WatchedPath(
        string Path,
        Guid? PriorEventId,
        DateTimeOffset RegisteredAt,
        DateTimeOffset? VanishedAt,
        bool Emitted);
}

public sealed record ReappearObservation(
    string Path,
    DateTimeOffset VanishedAt,
    DateTimeOffset ReappearedAt,
    Guid? PriorEventId,
    TimeSpan GoneFor);
