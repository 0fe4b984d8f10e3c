using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// In-process latch for trust in the product's own update setup.
/// TryCapture arms it from a verified update stop marker; Reset clears it.
/// </summary>
public static class OwnUpdateSetupTrust
{
    /// <summary>
    /// MinValue means inactive: IsActive is false for every real instant until a capture succeeds.
    /// </summary>
    private static DateTimeOffset _until = DateTimeOffset.MinValue;
    private static string? _version;

    /// <summary>
    /// The version recorded in the marker when setup trust was captured.
    /// </summary>
    public static string? Version => _version;

    public static DateTimeOffset Until => _until;

    /// <summary>
    /// TryCapture returns true when the stop marker exists and UpdateStopMarker.PackageMatches accepts it.
    /// Trust then lasts until the marker write instant plus UpdateStopMarker.SetupTrustWindow.
    /// </summary>
    public static bool TryCapture(DateTimeOffset now, string? markerPath = null, string? updatesRoot = null)
    {
        var marker = UpdateStopMarker.TryRead(markerPath);
        if (marker is null)
        {
            // A failed capture leaves any earlier captured trust and version untouched.
            return false;
        }

        // Freshness and the release string are not enough: the recorded package must still carry the recorded hash.
        if (!UpdateStopMarker.PackageMatches(marker, now, updatesRoot))
        {
            return false;
        }

        _version = marker.Version;
        // The end is measured from the marker write, not from capture. A marker written at 10:00
        // and captured at 10:07 stays active only until 10:10.
        _until = marker.WrittenAt + UpdateStopMarker.SetupTrustWindow;
        return true;
    }

    /// <summary>
    /// The bound is inclusive, so trust still holds at exactly Until.
    /// </summary>
    public static bool IsActive(DateTimeOffset now) => now <= _until;

    public static void Reset()
    {
        _until = DateTimeOffset.MinValue;
        _version = null;
    }
}
