namespace Guardian.Core.Browser;

/// <summary>
/// Re-reads the focused browser tab when the clock alone makes an older verdict false.
///
/// URL history proves what the browser loaded. It does not prove that the same hostname
/// is still pointed at the same IP after DNS rotation, or that a failure bucket has not
/// become due on an unchanged page.
/// </summary>
public static class BrowserReadFreshness
{
    /// <summary>
    /// Recheck the live page when nothing has been reported for this tab in this long.
    /// </summary>
    public static readonly TimeSpan UnchangedPageRefresh = TimeSpan.FromMinutes(2);

    /// <summary>True when no report exists yet or the last one is at least <see cref="UnchangedPageRefresh"/> old.</summary>
    public static bool Due(DateTimeOffset? lastReportedAt, DateTimeOffset now) =>
        !lastReportedAt.HasValue || (now - lastReportedAt.Value) >= UnchangedPageRefresh;
}
