namespace Guardian.Core.Presentation;

/// <summary>How far back Dev, QA, and SOC evidence lists show.</summary>
/// <remarks>
/// # Screen only, not a store
/// Nothing here changes what is written to disk; it only decides which records a
/// list shows.
/// </remarks>
public static class TechnicalActivityRetention
{
    /// <summary>Seven days.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(7);

    /// <summary>The inclusive lower bound of the window relative to <paramref name="utcNow"/>.</summary>
    public static DateTimeOffset CutoffUtc(DateTimeOffset utcNow) => utcNow - Window;

    /// <summary>
    /// Whether a single record is recent enough to show. "Within the window" is
    /// inclusive at the boundary so a record logged exactly seven days ago is shown
    /// consistently for both the rendered list and the count beside it.
    /// </summary>
    public static bool IsWithinWindow(DateTimeOffset occurredAt, DateTimeOffset utcNow)
    {
        // DateTimeOffset compares instants, so the offsets of the two values don't matter. A
        // record exactly seven days old is shown, one tick older is not, and future-dated records
        // are shown.
        return occurredAt >= CutoffUtc(utcNow);
    }
}
