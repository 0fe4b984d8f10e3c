namespace Guardian.Core.Story;

/// <summary>
/// Well-known story beat kind values projected at read time from
/// evidence + outcome. Consumers should prefer these constants for first-party beats.
/// </summary>
public static class StoryBeatKinds
{
    /// <summary>
    /// Each value equals its name. IsKnown compares ordinally, so case and spelling must match
    /// exactly.
    /// </summary>
    public const string RemoteSoftwareInstalled = "RemoteSoftwareInstalled";
    public const string RemoteSessionSuspected = "RemoteSessionSuspected";
    public const string RemoteSessionConfirmed = "RemoteSessionConfirmed";
    public const string SuspiciousDownloadCreated = "SuspiciousDownloadCreated";
    public const string UnknownProgramExecuted = "UnknownProgramExecuted";
    public const string InstallerElevated = "InstallerElevated";
    public const string PersistenceCreated = "PersistenceCreated";
    public const string FinancialSiteOpened = "FinancialSiteOpened";
    public const string GuardianInterrupted = "GuardianInterrupted";
    public const string GuardianInterventionPartial = "GuardianInterventionPartial";
    public const string GuardianInterventionFailed = "GuardianInterventionFailed";

    /// <summary>All first-party beat kinds used by <see cref="IncidentStoryProjector"/>.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        RemoteSoftwareInstalled,
        RemoteSessionSuspected,
        RemoteSessionConfirmed,
        SuspiciousDownloadCreated,
        UnknownProgramExecuted,
        InstallerElevated,
        PersistenceCreated,
        FinancialSiteOpened,
        GuardianInterrupted,
        GuardianInterventionPartial,
        GuardianInterventionFailed
    ];

    /// <summary>
    /// Exact, case-sensitive match against All. A constant added above but not listed in All is
    /// reported as unknown.
    /// </summary>
    public static bool IsKnown(string beatKind) => All.Contains(beatKind, StringComparer.Ordinal);
}

/// <summary>
/// Sourced fields of a materialized evidence event, carried in a story snapshot
/// for click-through to the source event.
/// </summary>
public sealed record StoryEvidence(
    Guid EventId,
    string EventType,
    DateTimeOffset OccurredAt,
    string Source,
    double Confidence,
    string? ExecutablePath = null,
    string? FileHash = null);
