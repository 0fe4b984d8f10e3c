/*
 * Polls browser windows through a reader on a fixed interval, decides for each window whether its
 * URL, title and fullscreen state need a report, and sends each report to Core over IPC. Each
 * acknowledgement feeds back into the loop. It can switch scanning between the foreground browser
 * and all browser windows, replace the scareware phrase list, and ask for a soft block that
 * navigates the window to a warning. Per-window state is keyed by window key and holds debounce,
 * last-report and retry data, and only a tick changes it.
 */
using Guardian.Agent.Ipc;
using Guardian.Core.Browser;
using Guardian.Core.Diagnostics;
using Guardian.Core.Ipc;
using Guardian.Core.Intelligence;

namespace Guardian.Agent.BrowserGuard;

/// <summary>Runs UIA polling on a background tick and reports browser signals to Core.</summary>
public sealed class BrowserGuardLoop : IAsyncDisposable
{
    /// <summary>Poll interval (ms) between ticks.</summary>
    public const int IntervalMs = 5_000;

    /// <summary>
    /// Delay before reporting a URL that does not yet look committed; the address may
    /// still be changing while it is typed or navigation is in flight.
    /// </summary>
    public static readonly TimeSpan TypedUrlDebounce = TimeSpan.FromSeconds(2.5);

    /// <summary>Throttle repeated UIA failure logging so a stuck tick does not spam the log.</summary>
    private static readonly TimeSpan ErrorLogThrottle = TimeSpan.FromSeconds(30);

    private readonly GuardianIpcClient _ipc;
    private readonly IBrowserWindowReader _reader;
    /// <summary>
    /// Set from the latest acknowledgement and cleared when no browser window is seen; it chooses
    /// between reading every browser window and only the foreground one.
    /// </summary>
    private bool _scanAllWindows;
    private int _busy;
    /// <summary>
    /// Counts ticks in a row that threw; any tick that completes resets it, including one that
    /// found no windows.
    /// </summary>
    private int _consecutiveTickFailures;
    // Address-bar URL not yet committed, keyed by window:
    // url|title|fullscreen as of the first sighting. Once the fingerprint has stayed the
    // same for the debounce period, the window is reported.
    private readonly Dictionary<string, (string Fingerprint, DateTimeOffset FirstSeen)> _typedDebounce =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Fingerprint and time of the last acknowledged report for each window; together they let an
    /// unchanged window be skipped until BrowserReadFreshness says it is due.
    /// </summary>
    private readonly Dictionary<string, string> _lastReportedFingerprint = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _lastReportedAt = new(StringComparer.Ordinal);
    // Windows whose soft-block warning navigation has not succeeded yet. They are
    // re-reported on every tick so the navigation is retried.
    private readonly HashSet<string> _softBlockRetry = new(StringComparer.Ordinal);
    /// <summary>
    /// Only ever replaced by a non-empty, trimmed, de-duplicated list.
    /// </summary>
    private IReadOnlyList<string> _phrases = [];
    private DateTimeOffset _lastTickErrorLog = DateTimeOffset.MinValue;
    private DateTimeOffset _lastIpcErrorLog = DateTimeOffset.MinValue;

    public BrowserGuardLoop(GuardianIpcClient ipc)
        : this(ipc, new BrowserUiAutomationReader())
    {
    }

    /// <summary>
    /// Seeds phrases from the baseline bundle's indicators whose type is phrase, in any case. If
    /// loading fails, the error is logged and the list stays empty, so the loop still works and can
    /// get phrases from later acknowledgements.
    /// </summary>
    internal BrowserGuardLoop(GuardianIpcClient ipc, IBrowserWindowReader reader)
    {
        _ipc = ipc;
        _reader = reader;
        try
        {
            IntelligenceBundle bundle = IntelligenceBundleSerializer.LoadBaseline();
            ApplyPhrases(bundle.AlertIndicators
                .Where(i => string.Equals(i.Type, "phrase", StringComparison.OrdinalIgnoreCase))
                .Select(i => i.Value));
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "BrowserGuard could not load baseline scareware phrases");
        }
    }

    public int ConsecutiveTickFailures => Volatile.Read(ref _consecutiveTickFailures);

    internal bool ScanAllWindows => _scanAllWindows;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The token is checked only between ticks, so a running tick finishes, and a cancel during
        // the delay ends the loop without throwing.
        while (!cancellationToken.IsCancellationRequested)
        {
            await TickAsync();
            try
            {
                await Task.Delay(IntervalMs, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task TickAsync()
    {
        // A call that arrives while another tick is still running returns at once instead of
        // sharing the dictionaries.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }

        try
        {
            IReadOnlyList<BrowserWindowObservation> windows = CollectWindows();
            // Compares against the windows read this tick, so in foreground mode a retry for a
            // background window is dropped too.
            PruneClosedSoftBlocks(windows);
            if (windows.Count == 0)
            {
                // With no browser windows the loop falls back to foreground scanning, forgets
                // every retry, and counts the tick as a success.
                _scanAllWindows = false;
                _softBlockRetry.Clear();
                Interlocked.Exchange(ref _consecutiveTickFailures, 0);
                return;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (BrowserWindowObservation observation in windows)
            {
                if (!ShouldReport(observation, now))
                {
                    continue;
                }

                BrowserSignalAck? ack;
                try
                {
                    ack = await _ipc.ReportBrowserSignalAsync(new BrowserSignalReportPayload(
                        Category: string.Empty,
                        OccurredAt: now,
                        Confidence: 0,
                        Url: observation.Url,
                        PageTitle: observation.Title,
                        Source: "uia",
                        EventId: null,
                        IsFullscreen: observation.IsFullscreen,
                        WindowKey: observation.WindowKey));
                }
                catch (Exception ex)
                {
                    // An IPC failure skips only this window and is not counted as a tick failure;
                    // because nothing is remembered, the window is tried again next tick.
                    LogThrottled(ref _lastIpcErrorLog, ex, "BrowserGuard IPC ReportBrowserSignal failed");
                    continue;
                }

                // A null acknowledgement leaves all state untouched, so the window is reported
                // again next tick.
                if (ack is null)
                {
                    continue;
                }

                // Each acknowledgement overwrites the mode, so with several windows the last one
                // answered decides how the next tick collects windows.
                if (ack.ScanAllWindows)
                {
                    _scanAllWindows = true;
                }
                else
                {
                    _scanAllWindows = false;
                }

                if (ack.Phrases is { Count: > 0 } phrases)
                {
                    ApplyPhrases(phrases);
                }

                // Remembered only after a usable acknowledgement, so the throttle never hides a
                // window Core has not answered.
                RememberReported(observation);

                if (ack.SoftBlock)
                {
                    // Added before navigating so that a failed navigation keeps the window in the
                    // set; the next tick reports it past the throttle and retries if Core still
                    // asks.
                    _softBlockRetry.Add(observation.WindowKey);
                    if (_reader.TryNavigateWindowToWarning(
                            observation.Hwnd, observation.TabTitle))
                    {
                        _softBlockRetry.Remove(observation.WindowKey);
                    }
                }
                else
                {
                    _softBlockRetry.Remove(observation.WindowKey);
                }
            }

            Interlocked.Exchange(ref _consecutiveTickFailures, 0);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _consecutiveTickFailures);
            LogThrottled(ref _lastTickErrorLog, ex, "BrowserGuard tick failed; will retry next interval");
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private IReadOnlyList<BrowserWindowObservation> CollectWindows() =>
        _scanAllWindows ? _reader.ReadAllBrowserWindows() : _reader.ReadForegroundBrowserWithTabs();

    /// <summary>Drops soft-block retries for browser windows that have been closed.</summary>
    private void PruneClosedSoftBlocks(IReadOnlyList<BrowserWindowObservation> windows)
    {
        if (_softBlockRetry.Count == 0)
        {
            return;
        }

        HashSet<string> live = new(windows.Select(w => w.WindowKey), StringComparer.Ordinal);
        _softBlockRetry.RemoveWhere(key => !live.Contains(key));
    }

    private static void LogThrottled(ref DateTimeOffset last, Exception ex, string message)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (now - last < ErrorLogThrottle)
        {
            return;
        }

        last = now;
        GuardianDiag.Error(ex, message);
    }

    /// <summary>
    /// Debounce applies only to a non-blank URL that does not look committed. Example: first seen
    /// at t=0, the fingerprint is stored and false returned; at t=1 s the same fingerprint is still
    /// under 2.5 s; at t=3 s it passes on to the throttle. A change in URL, title or fullscreen
    /// restarts the wait.
    /// </summary>
    private bool ShouldReport(BrowserWindowObservation observation, DateTimeOffset now)
    {
        string key = observation.WindowKey;
        string fingerprint = Fingerprint(observation);

        if (!string.IsNullOrWhiteSpace(observation.Url) &&
            !BrowserGuardEvaluator.LooksLikeCommittedUrl(observation.Url))
        {
            // URL not committed yet: hold the report until it stops changing.
            if (!_typedDebounce.TryGetValue(key, out var pending) || pending.Fingerprint != fingerprint)
            {
                _typedDebounce[key] = (fingerprint, now);
                return false;
            }

            if (now - pending.FirstSeen < TypedUrlDebounce)
            {
                return false;
            }
        }

        _typedDebounce.Remove(key);
        // A window being retried to escape a soft-block warning bypasses the freshness throttle.
        if (_softBlockRetry.Contains(key))
        {
            return true;
        }

        // Unchanged windows are throttled by BrowserReadFreshness regardless of distress.
        _ = BrowserGuardEvaluator.TitleMatchesScareware(observation.Title, _phrases);
        return !UnchangedReportIsFresh(key, fingerprint, now);
    }

    /// <summary>
    /// True only when the fingerprint matches the last acknowledged report and that report is not
    /// yet due; a changed or never-reported window is always reported.
    /// </summary>
    private bool UnchangedReportIsFresh(string key, string fingerprint, DateTimeOffset now)
    {
        if (!_lastReportedFingerprint.TryGetValue(key, out string? last) || last != fingerprint)
            return false;

        _lastReportedAt.TryGetValue(key, out DateTimeOffset at);
        // A missing entry reads as default and is passed on as null, meaning never reported.
        DateTimeOffset? reportedAt = at == default ? null : at;
        return !BrowserReadFreshness.Due(reportedAt, now);
    }

    private void ApplyPhrases(IEnumerable<string> phrases)
    {
        // Blank entries are dropped and the rest are trimmed and de-duplicated ignoring case,
        // keeping the first spelling. For example, " Virus ", "virus" and "" become just "Virus".
        // The same array is also handed to the reader.
        string[] next = phrases
            .Where(static p => !string.IsNullOrWhiteSpace(p))
            .Select(static p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (next.Length == 0)
        {
            return;
        }

        _phrases = next;
        _reader.SetScarewarePhrases(next);
    }

    private void RememberReported(BrowserWindowObservation observation)
    {
        _lastReportedFingerprint[observation.WindowKey] = Fingerprint(observation);
        _lastReportedAt[observation.WindowKey] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Joins the three fields with '|' and writes the flag as True or False, for example u|t|False;
    /// a change in any of them counts as a new state.
    /// </summary>
    private static string Fingerprint(BrowserWindowObservation observation)
    {
        return $"{observation.Url}|{observation.Title}|{observation.IsFullscreen}";
    }

    /// <summary>
    /// Disposes the reader, including one passed in; it does not stop RunAsync, which ends through
    /// its token.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _reader.Dispose();
        return ValueTask.CompletedTask;
    }
}
