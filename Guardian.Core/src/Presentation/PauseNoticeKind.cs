namespace Guardian.Core.Presentation;

/// <summary>How a paused pre-session notice was triggered.</summary>
public enum PauseNoticeKind
{
    /// <summary>
    /// None comes first, so a default notice kind means no notice.
    /// </summary>
    None,
    Banking,
    InstalledOrRun,
    UnapprovedTool,
    ScamPage
}
