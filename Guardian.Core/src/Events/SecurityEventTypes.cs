/*
 * Defines the event type names as string constants, each equal to its own name, and collects them
 * in All. IsKnown checks a name against All with exact, case-sensitive matching. Two predicates
 * group the remote-session types.
 */
namespace Guardian.Core.Events;

public static class SecurityEventTypes
{
    public const string ProcessStarted = "ProcessStarted";
    public const string RemoteToolInstalled = "RemoteToolInstalled";
    public const string RemoteToolFirstSeen = "RemoteToolFirstSeen";
    public const string RemoteSessionStarted = "RemoteSessionStarted";
    public const string RemoteSessionProcessObserved = "RemoteSessionProcessObserved";
    public const string RemoteSessionSuspected = "RemoteSessionSuspected";
    public const string RemoteSessionConfirmed = "RemoteSessionConfirmed";
    public const string ExecutableCreated = "ExecutableCreated";
    public const string ExecutableLaunched = "ExecutableLaunched";
    public const string UnsignedExecutableLaunched = "UnsignedExecutableLaunched";
    public const string MsiExecuted = "MsiExecuted";
    public const string ElevatedProcessStarted = "ElevatedProcessStarted";
    public const string TempScriptExecuted = "TempScriptExecuted";
    public const string PersistenceCreated = "PersistenceCreated";
    public const string ScheduledTaskCreated = "ScheduledTaskCreated";
    public const string ServiceCreated = "ServiceCreated";
    public const string ProcessObservationEnriched = "ProcessObservationEnriched";
    public const string FinancialCategoryObserved = "FinancialCategoryObserved";
    public const string BrowserCategoryObserved = "BrowserCategoryObserved";
    public const string ScarewareDetected = "ScarewareDetected";
    public const string BlockedSiteObserved = "BlockedSiteObserved";

    /// <summary>
    /// True for the suspected, confirmed and started types only. RemoteSessionProcessObserved is
    /// excluded and has its own check below. Constant patterns compare exactly, so
    /// "remotesessionstarted" gives false.
    /// </summary>
    public static bool IsRemoteSessionEvidence(string eventType)
        => eventType is RemoteSessionSuspected or RemoteSessionConfirmed or RemoteSessionStarted;

    /// <summary>
    /// True only for an exact match with RemoteSessionProcessObserved.
    /// </summary>
    public static bool IsRemoteSessionProcessObservation(string eventType)
        => eventType is RemoteSessionProcessObserved;

    /// <summary>
    /// A linear ordinal search of All. A constant counts as known only if it is also listed there.
    /// </summary>
    public static bool IsKnown(string eventType)
        => All.Contains(eventType, StringComparer.Ordinal);

    /// <summary>
    /// Lists each of the 21 constants once, in declaration order. IsKnown reads only this list.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        ProcessStarted,
        RemoteToolInstalled,
        RemoteToolFirstSeen,
        RemoteSessionStarted,
        RemoteSessionProcessObserved,
        RemoteSessionSuspected,
        RemoteSessionConfirmed,
        ExecutableCreated,
        ExecutableLaunched,
        UnsignedExecutableLaunched,
        MsiExecuted,
        ElevatedProcessStarted,
        TempScriptExecuted,
        PersistenceCreated,
        ScheduledTaskCreated,
        ServiceCreated,
        ProcessObservationEnriched,
        FinancialCategoryObserved,
        BrowserCategoryObserved,
        ScarewareDetected,
        BlockedSiteObserved
    ];
}
