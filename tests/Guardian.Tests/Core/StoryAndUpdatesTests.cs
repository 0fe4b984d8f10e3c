/*
 * Covers three areas. The first is the incident story projector, which turns a decision, its
 * evidence rows and stored events into ordered beats and an outcome. The second is the baseline
 * intelligence bundle and its JSON serializer. The third is the update helpers that keep a version
 * floor, a failed-version list and upgrade checks in files. File-based tests write under _dir,
 * which Dispose deletes with everything in it.
 */
using Guardian.Core.Approval;
using Guardian.Core.Browser;
using Guardian.Core.Events;
using Guardian.Core.Intelligence;
using Guardian.Core.Models;
using Guardian.Core.Story;
using Guardian.Core.Updates;
using Xunit;

namespace Guardian.Tests.Core;

public sealed class StoryAndUpdatesTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("guardian-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Every event shares one executable path, so beats can differ only by event type and time.
    /// </summary>
    private static SecurityEvent Ev(string type, int minute) =>
        new(Guid.NewGuid(), type, Now.AddMinutes(minute), Now.AddMinutes(minute), "test", 0.9, ExecutablePath: @"C:\x.exe");

    /// <summary>
    /// Decided five minutes after Now, later than every event built here.
    /// </summary>
    private static IncidentDecisionRecord Decision(string outcome) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Now.AddMinutes(5), "Critical", "REMOTE_PAYLOAD_CHAIN", outcome, "p5-chain-v1");

    [Fact]
    public void Story_orders_beats_of_recorded_evidence_and_ends_with_the_intervention()
    {
        // Times are 1, 0, 2 and 3 minutes, so the download precedes the remote session.
        var remote = Ev(SecurityEventTypes.RemoteSessionStarted, 1);
        var download = Ev(SecurityEventTypes.ExecutableCreated, 0);
        var quiet = Ev(SecurityEventTypes.ProcessObservationEnriched, 2);
        var unrecorded = Ev(SecurityEventTypes.PersistenceCreated, 3);
        var decision = Decision("Succeeded");
        // Rows cover remote, download and quiet, plus one id that matches no event. The
        // persistence event gets no row.
        var rows = new[] { remote, download, quiet }.Select(e => new IncidentEvidenceRecord(decision.DecisionId, e.EventId, "Related"))
            .Append(new IncidentEvidenceRecord(decision.DecisionId, Guid.NewGuid(), "Related")).ToList();

        // Only recorded events become evidence. The enrichment event adds evidence but no beat,
        // the unrecorded persistence event adds neither, and the dangling row adds nothing.
        var story = IncidentStoryProjector.ProjectStory(decision, rows, [unrecorded, quiet, download, remote]);

        Assert.Equal([StoryBeatKinds.SuspiciousDownloadCreated, StoryBeatKinds.RemoteSessionConfirmed, StoryBeatKinds.GuardianInterrupted],
            story.Beats.Select(b => b.Kind));
        // The closing intervention beat points at the remote-session event but takes the decision
        // time as its own.
        Assert.Equal((remote.EventId, decision.DecidedAt), (story.Beats[2].EvidenceEventId, story.Beats[2].OccurredAt));
        Assert.Equal(StoryOutcome.Interrupted, story.Outcome);
        Assert.Equal(3, story.Evidence.Count);
        Assert.DoesNotContain(story.Evidence, e => e.EventId == unrecorded.EventId);
    }

    /// <summary>
    /// Outcome text is matched without regard to case, and both partial spellings map to Partial.
    /// Unrecognised text, including NotAttempted, gives DetectOnly and no intervention beat.
    /// </summary>
    [Theory]
    [InlineData("succeeded", StoryOutcome.Interrupted, StoryBeatKinds.GuardianInterrupted)]
    [InlineData("PartiallySucceeded", StoryOutcome.Partial, StoryBeatKinds.GuardianInterventionPartial)]
    [InlineData("Partial", StoryOutcome.Partial, StoryBeatKinds.GuardianInterventionPartial)]
    [InlineData("Failed", StoryOutcome.Failed, StoryBeatKinds.GuardianInterventionFailed)]
    [InlineData("NotAttempted", StoryOutcome.DetectOnly, null)]
    [InlineData("whatever", StoryOutcome.DetectOnly, null)]
    public void Outcome_text_sets_the_guardian_beat(string outcome, StoryOutcome expected, string? beat)
    {
        var ev = Ev(SecurityEventTypes.ProcessObservationEnriched, 0);
        var decision = Decision(outcome);
        var story = IncidentStoryProjector.Project(decision, [new IncidentEvidenceRecord(decision.DecisionId, ev.EventId, "Related")], [ev]);
        Assert.Equal(expected, story.Outcome);
        // The enrichment event produces no beat, so SingleOrDefault sees either the intervention
        // beat or nothing.
        Assert.Equal(beat, story.Beats.SingleOrDefault()?.Kind);
    }

    [Fact]
    public void Story_without_materialized_evidence_has_no_beats()
    {
        var decision = Decision("Succeeded");
        // The evidence id matches no event. The outcome still follows the decision, but there are
        // no beats, not even the intervention beat, and no evidence.
        var story = IncidentStoryProjector.Project(decision, [new IncidentEvidenceRecord(decision.DecisionId, Guid.NewGuid(), "Related")], []);
        Assert.Equal((StoryOutcome.Interrupted, 0, 0), (story.Outcome, story.Beats.Count, story.Evidence.Count));
    }

    [Fact]
    public void Baseline_intelligence_covers_the_tools_categories_and_risk_the_code_reads()
    {
        // Ties the baseline bundle to the code that reads it. Every listed tool id is present and
        // uses caller-id approval, every domain category parses, a phrase indicator exists, and
        // the risk settings match what the engine tests rely on.
        var bundle = IntelligenceBundleSerializer.LoadBaseline();
        var tools = bundle.RemoteTools.Select(t => t.ToolId).ToHashSet();
        string[] named = ["anydesk", "teamviewer", "screenconnect", "remoteutilities", "rustdesk", "quick-assist", "splashtop",
            "logmein", "gotoassist", "ultraviewer", "supremo", "zoho-assist", "chrome-remote-desktop", "atera", "parsec",
            "nomachine", "beyondtrust", "dameware", "isl-online"];
        Assert.All(named, id => Assert.Contains(id, tools));
        Assert.All(named, id => Assert.True(ConnectionApprovalPolicy.UsesCallerId(id)));
        Assert.All(bundle.DomainCategories, d => Assert.True(BrowserCategoryClassifier.TryParseCategory(d.Category, out _), d.Category));
        Assert.Contains(bundle.AlertIndicators, i => i.Type == "phrase");
        Assert.Equal((3, TimeSpan.FromMinutes(15)), (bundle.Risk.MinimumSessionStateForCritical, bundle.Risk.SignalCorrelationWindow));

        // A serialize and deserialize round trip keeps the tool and indicator counts.
        var again = IntelligenceBundleSerializer.Deserialize(IntelligenceBundleSerializer.Serialize(bundle));
        Assert.Equal((bundle.RemoteTools.Count, bundle.AlertIndicators.Count), (again.RemoteTools.Count, again.AlertIndicators.Count));
    }

    /// <summary>
    /// The same two indicators in four layouts: an object mapping type to value(s), a list of
    /// type:value strings, an entries array whose items use type or kind with value or host, and a
    /// bare array of such items. The unknown ghost type and the phrase with no value are dropped in
    /// every layout.
    /// </summary>
    [Theory]
    [InlineData("""{"phrase":["call now"],"host":"bad.example","ghost":["x"]}""")]
    [InlineData("""["phrase:call now","host:bad.example","ghost:x"]""")]
    [InlineData("""{"entries":[{"type":"phrase","value":"call now"},{"kind":"host","host":"bad.example"},{"type":"phrase"}]}""")]
    [InlineData("""[{"type":"phrase","value":"call now"},{"host":"bad.example"},{"type":"phrase"}]""")]
    public void Bundle_accepts_every_indicator_layout_and_drops_unknown_entries(string indicators)
    {
        // The bundle version is read alongside the indicators. Malformed JSON throws a
        // JsonException.
        var bundle = IntelligenceBundleSerializer.Deserialize("{\"bundleVersion\":7,\"alertIndicators\":" + indicators + "}");
        Assert.Equal(7, bundle.BundleVersion);
        Assert.Equal(["phrase=call now", "host=bad.example"], bundle.AlertIndicators.Select(i => i.Type + "=" + i.Value));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => IntelligenceBundleSerializer.Deserialize("{not json"));
    }

    [Fact]
    public void Version_floor_only_rises_and_blocks_older_packages()
    {
        // The file does not exist yet, so Read returns 0.0.0, meaning no floor.
        var path = Path.Combine(_dir, "updates", "min-version.txt");
        Assert.Equal(new Version(0, 0, 0), UpdateVersionFloor.Read(path));

        // RaiseTo strips the leading v and the prerelease suffix. It ignores a lower version and
        // unparsable text, so only 2.5.1 ends up in the file.
        UpdateVersionFloor.RaiseTo("v2.5.1-beta", path);
        UpdateVersionFloor.RaiseTo("2.4.9", path);
        UpdateVersionFloor.RaiseTo("not a version", path);

        Assert.Equal("2.5.1", File.ReadAllText(path));
        var floor = UpdateVersionFloor.Read(path);
        // With the floor at 2.5.1, 2.5.0 is refused even though it is newer than 2.0.0, while
        // 2.5.1 itself passes.
        Assert.False(ProductVersionStamp.IsUpgrade("2.5.0", "2.0.0", floor));
        Assert.True(ProductVersionStamp.IsUpgrade("2.5.1", "2.0.0", floor));
    }

    /// <summary>
    /// A two-part available version still counts (2.1 beats 2.0.9). A four-part version does not
    /// beat its own three-part prefix. Junk, or an empty current version, gives false.
    /// </summary>
    [Theory]
    [InlineData("2.1.0", "2.0.9", true)]
    [InlineData("2.1", "2.0.9", true)]
    [InlineData("2.1.0.7", "2.1.0", false)]
    [InlineData("2.0.0", "2.1.0", false)]
    [InlineData("junk", "2.1.0", false)]
    [InlineData("3.0.0", "", false)]
    public void IsUpgrade_needs_a_strictly_newer_three_part_version(string available, string current, bool expected) =>
        Assert.Equal(expected, ProductVersionStamp.IsUpgrade(available, current, new Version(0, 0, 0)));

    [Theory]
    [InlineData("garbage")]
    [InlineData("")]
    public void Unreadable_floor_reads_as_no_floor(string content)
    {
        var path = Path.Combine(_dir, "min-version.txt");
        File.WriteAllText(path, content);
        Assert.Equal(new Version(0, 0, 0), UpdateVersionFloor.Read(path));
    }

    [Fact]
    public void Failed_versions_are_remembered_once_and_matched_loosely()
    {
        var path = Path.Combine(_dir, "failed-versions.txt");
        // Remember trims and ignores case, so the second call adds no line. Contains matches the
        // same way but does not match the bare 2.4.0.
        UpdateFailedVersions.Remember(" 2.4.0-RC1 ", path);
        UpdateFailedVersions.Remember("2.4.0-rc1", path);
        Assert.True(UpdateFailedVersions.Contains("2.4.0-rc1", path));
        Assert.False(UpdateFailedVersions.Contains("2.4.0", path));
        Assert.Single(File.ReadAllLines(path));
    }

    [Fact]
    public void ProgramDataAcl_refuses_missing_files_and_links()
    {
        // CanLoad refuses a missing file and a symbolic link.
        var file = Path.Combine(_dir, "state.txt");
        var link = Path.Combine(_dir, "link.txt");
        Assert.False(ProgramDataAcl.CanLoad(file));
        File.WriteAllText(file, "x");
        File.CreateSymbolicLink(link, file);
        // For a plain file the expected answer depends on the platform: true off Windows, false on
        // Windows.
        Assert.Equal(!OperatingSystem.IsWindows(), ProgramDataAcl.CanLoad(file));
        Assert.False(ProgramDataAcl.CanLoad(link));
    }
}
