/*
 * Builds fixed, presentation-only demo content for the threat story and intervention warning
 * screens. The three warning variants come from InterventionWarningCopy. The story snapshot is
 * assembled from a canned decision, two evidence links and two security events, then passed
 * through IncidentStoryProjector. Fixed GUIDs let callers later recognize the demo story or
 * decision through the two IsProductDemo checks.
 */
using Guardian.Core.Events;
using Guardian.Core.Presentation;
using Guardian.Core.Story;

namespace Guardian.Core.Demo;

/// <summary>
/// Product demo data for Timeline / Threat Story. Does not touch the incident store.
/// </summary>
public static class ProductDemoScenario
{
    public const string SimulationBanner = "SIMULATION";

    public const string SimulationDisclaimer =
        "This is a presentation-only simulation. Guardian will not insert incidents, alert contacts, stop processes, or change your protection history.";

    /// <summary>
    /// These fixed IDs tie the decision, its evidence rows and its events together, and they are
    /// the values IsProductDemoStory and IsProductDemoDecision compare against.
    /// </summary>
    public static readonly Guid DemoIncidentId = Guid.Parse("a1111111-e001-4001-8001-000000000001");
    public static readonly Guid DemoDecisionId = Guid.Parse("a2222222-e001-4001-8001-000000000002");
    public static readonly Guid DemoSessionEventId = Guid.Parse("a3333333-e001-4001-8001-000000000003");
    public static readonly Guid DemoDownloadEventId = Guid.Parse("a4444444-e001-4001-8001-000000000004");

    public static InterventionWarningContent BuildSucceededIntervention(string? guardianContactDisplayName) =>
        InterventionWarningCopy.For("Succeeded", true, "InterventionSucceeded", guardianContactDisplayName);

    public static InterventionWarningContent BuildFailedOrPartialIntervention(string? guardianContactDisplayName) =>
        InterventionWarningCopy.For(
            "PartiallySucceeded",
            false,
            "InterventionPartial",
            guardianContactDisplayName);

    public static InterventionWarningContent BuildDetectOnlyIntervention(string? guardianContactDisplayName) =>
        InterventionWarningCopy.For("NotAttempted", false, "Open", guardianContactDisplayName);

    /// <summary>
    /// TeamViewer remote session followed by a newly created helper executable in the public Downloads folder.
    /// </summary>
    public static IncidentStorySnapshot BuildStoppedRemoteAccessStory(DateTimeOffset? decidedAt = null)
    {
        // Anchors the scenario at 10:28 on the calendar day of decidedAt, or of now when it is
        // null, whatever the time of day. The session event sits at t0, the download one minute
        // later and the decision three minutes after t0.
        var t0 = (decidedAt ?? DateTimeOffset.Now).Date.AddHours(10).AddMinutes(28);
        var decision = new IncidentDecisionRecord(
            DemoDecisionId,
            DemoIncidentId,
            t0.AddMinutes(3),
            "Critical",
            "REMOTE_PAYLOAD_CHAIN",
            "Succeeded",
            "product-demo-v1");

        // Each evidence row pairs the demo decision with one of the two events below, by matching
        // event ID.
        IncidentEvidenceRecord[] evidence =
        {
            new(DemoDecisionId, DemoSessionEventId, "Related"),
            new(DemoDecisionId, DemoDownloadEventId, "Related")
        };

        SecurityEvent[] events =
        {
            new(
                DemoSessionEventId,
                "RemoteSessionConfirmed",
                t0,
                t0,
                "process-start-etw",
                Confidence: 0.94,
                ExecutablePath: @"C:\Program Files\TeamViewer\TeamViewer.exe",
                FileHash: "a1b2c3d4e5f60718293a4b5c6d7e8f9012345678abcdef0123456789abcdef01"),
            new(
                DemoDownloadEventId,
                "ExecutableCreated",
                t0.AddMinutes(1),
                t0.AddMinutes(1),
                "process-start-etw",
                Confidence: 0.81,
                ExecutablePath: @"C:\Users\Public\Downloads\update-helper.exe",
                FileHash: "f0e1d2c3b4a5968778695a4b3c2d1e0f1234567890abcdef1234567890abcdef")
        };

        return IncidentStoryProjector.Project(decision, evidence, events);
    }

    /// <summary>
    /// A snapshot counts as the demo if either its incident ID or its decision ID matches.
    /// </summary>
    public static bool IsProductDemoStory(IncidentStorySnapshot snapshot) =>
        snapshot.IncidentId == DemoIncidentId || snapshot.DecisionId == DemoDecisionId;

    /// <summary>
    /// A null decision ID never matches.
    /// </summary>
    public static bool IsProductDemoDecision(Guid? decisionId) =>
        decisionId == DemoDecisionId;
}
