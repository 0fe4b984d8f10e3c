namespace Guardian.Core.Presentation;

/// <summary>
/// The notice shown in the bottom-right corner when Guardian ends a remote-control
/// session, and its copy.
///
/// # Coupling
/// The reason codes are kept in step with the analyzer and the cloud's own mapping.
/// </summary>
public static class PauseNoticeCopy
{
    public const string Headline = "Guardian paused a remote connection";

    /// <summary>Width × height in device-independent pixels, and the edge clearance.</summary>
    public const int WidthDips = 360;
    public const int HeightDips = 168;
    public const int MarginDips = 12;

    /// <summary>Which sentence a reason code gets, or <see cref="PauseNoticeKind.None"/>.</summary>
    public static PauseNoticeKind KindFor(string reasonCode)
    {
        // Equals trims the code without a null check, so null and blank codes must stop here. They
        // get no notice.
        if (string.IsNullOrWhiteSpace(reasonCode))
        {
            return PauseNoticeKind.None;
        }
        if (Equals(reasonCode, "REMOTE_FINANCIAL_UNKNOWN_HELPER")
            || Equals(reasonCode, "REMOTE_FINANCIAL_DURING_APPROVED_SESSION"))
        {
            return PauseNoticeKind.Banking;
        }
        if (Equals(reasonCode, "REMOTE_NEW_PAYLOAD_EXECUTION")
            || Equals(reasonCode, "REMOTE_ELEVATED_INSTALL")
            || Equals(reasonCode, "REMOTE_PERSISTENCE_CREATED")
            || Equals(reasonCode, "REMOTE_PAYLOAD_CHAIN"))
        {
            return PauseNoticeKind.InstalledOrRun;
        }
        // The comparison ignores case and surrounding whitespace, so this lowercase spelling
        // matches in any casing.
        if (Equals(reasonCode, "remote_session_unknown_helper"))
        {
            return PauseNoticeKind.UnapprovedTool;
        }
        if (Equals(reasonCode, "SCAREWARE_DURING_REMOTE_SESSION")
            || Equals(reasonCode, "BLOCKED_SITE_DURING_REMOTE_SESSION"))
        {
            return PauseNoticeKind.ScamPage;
        }
        // Unrecognised codes get no notice rather than a generic one.
        return PauseNoticeKind.None;
    }

    /// <summary>
    /// What the notice says, with the account holder named when Guardian has a
    /// name for it. <c>null</c> for any reason with no notice. Never a reason
    /// code — what the holder reads is sentences.
    /// </summary>
    /// <param name="accountPhone">
    /// The number to tell the holder to call — the holder's own phone, NOT the device
    /// line's number. It can be absent even when a name is present; then the notice
    /// names no telephone number.
    /// </param>
    public static PauseNoticeContent For(string reasonCode, string accountName, string accountPhone)
    {
        PauseNoticeKind kind = KindFor(reasonCode);
        if (kind == PauseNoticeKind.None)
        {
            return null;
        }

        // Blank or whitespace-only values count as absent, so the fallback wording below is used
        // instead of an empty name or number.
        string name = string.IsNullOrWhiteSpace(accountName) ? null : accountName.Trim();
        string phone = string.IsNullOrWhiteSpace(accountPhone) ? null : accountPhone.Trim();

        string who = name ?? "the account holder";
        string number = phone ?? "a number you already know";

        // None has already returned, so the discard arm only ever means ScamPage. A new kind added
        // without its own arm would be worded as a scam page.
        string what = kind switch
        {
            PauseNoticeKind.Banking =>
                "A banking or payment page was open while someone was connected to this computer",
            PauseNoticeKind.InstalledOrRun =>
                "Something was installed or run while someone was connected to this computer",
            PauseNoticeKind.UnapprovedTool =>
                "A remote-control program Guardian didn't approve was active",
            _ => "A scam page was open while someone was connected to this computer",
        };

        return new PauseNoticeContent(
            Headline,
            $"{what}, so Guardian paused the connection and told {who}. " +
            $"If someone on the phone asked you to do this, hang up and call {who} on {number}.");
    }

    /// <summary>
    /// Places a notice's bounds in the work area, in device pixels. Kept apart from the
    /// UI so the geometry can be checked for monitor sizes other than this one.
    /// </summary>
    public static (int X, int Y, int Width, int Height) Place(
        int workX, int workY, int workWidth, int workHeight, int dpi)
    {
        // DPI below 96, including zero or negative, is treated as 96, so the notice never shrinks
        // below its design size. At 144 DPI the scale is 1.5, giving margin 18, width 540 and
        // height 252.
        double scale = dpi >= 96 ? dpi / 96.0 : 1.0;
        int margin = Math.Max(1, (int)Math.Round(MarginDips * scale));
        int width = Math.Max(1, (int)Math.Round(WidthDips * scale));
        int height = Math.Max(1, (int)Math.Round(HeightDips * scale));

        // A work area smaller than the notice happens — a docked window, a very large
        // text size. The notice gives way rather than running off the screen.
        if (workWidth > margin)
        {
            // The notice only shrinks when the area is wider than the margin. At 144 DPI in a
            // 400-pixel-wide area, the width becomes min(540, 382) = 382 and x lands at workX.
            width = Math.Min(width, workWidth - margin);
        }
        if (workHeight > margin)
        {
            height = Math.Min(height, workHeight - margin);
        }

        // Max(0) stops the notice starting left of or above the work area's origin when it still
        // doesn't fit.
        int x = workX + Math.Max(0, workWidth - width - margin);
        int y = workY + Math.Max(0, workHeight - height - margin);
        return (x, y, width, height);
    }

    /// <summary>
    /// Calls with two strings bind to this overload rather than object.Equals. Only the reason code
    /// is trimmed, and it must be non-null.
    /// </summary>
    private static bool Equals(string reasonCode, string expected)
    {
        return string.Equals(reasonCode.Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }
}

public enum PauseNoticeKind
{
    None,
    Banking,
    InstalledOrRun,
    UnapprovedTool,
    ScamPage,
}

public sealed record PauseNoticeContent(string Headline, string Body);
