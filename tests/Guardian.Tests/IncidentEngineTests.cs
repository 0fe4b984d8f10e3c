/*
 * Checks IncidentEngine through a GuardianStore. Seeding the demo scenario yields six demo
 * incidents: two with set statuses and one critical script incident, with the control-group
 * processes left without incidents. Every finding's evidence id resolves to stored evidence.
 * Replaying the same live events twice stores them once, gives one incident with a predictable id,
 * and records when detection last ran.
 */
using Guardian.Core;
using Guardian.Infrastructure;
using Xunit;

namespace Guardian.Tests;

public class IncidentEngineTests
{
    static GuardianStore NewStore() => new(Path.Combine(Path.GetTempPath(), "guardian-engine-" + Guid.NewGuid().ToString("N")));

    [Fact]
    public void DemoScenarioYieldsItsIncidentsAndLeavesTheControlGroupQuiet()
    {
        using var store = NewStore();
        DemoScenario.Seed(store);
        var incidents = store.GetIncidents(true);
        Assert.Equal(6, incidents.Count);
        Assert.Equal("resolved", Assert.Single(incidents, i => i.Image.Contains("deploy-helper")).Status);
        Assert.Equal("reviewing", Assert.Single(incidents, i => i.Image.Contains("update-service")).Status);
        Assert.DoesNotContain(incidents, i => i.Image.Contains("Code.exe") || i.Image.Contains("WINWORD"));
        var script = Assert.Single(incidents, i => i.ProcessInstanceId == "demo-boot-2026:script-001");
        Assert.Contains(script.Findings, f => f.RuleId == "office_child_shell");
        Assert.Equal("critical", script.Severity);
        Assert.Contains(incidents, i => i.Findings.Any(f => f.RuleId == "sustained_high_cpu") && i.Findings.Any(f => f.RuleId == "mining_pool_connection"));
        // Each evidence id cited by any finding must appear among GetEvidence results for its own
        // incident.
        Assert.All(incidents, i => Assert.All(i.Findings.SelectMany(f => f.EvidenceIds), id => Assert.Contains(store.GetEvidence(i), e => e.EventId == id)));
        Assert.Empty(store.GetIncidents(false));
        // Seeding leaves the live detection marker unset; only live replay sets it, as the next
        // test shows.
        Assert.Null(store.GetValue("live:detection:last-evaluated-at"));
    }

    [Fact]
    public void LiveReplayIsIdempotentAndMarksTheDetectionRun()
    {
        using var store = NewStore();
        // Both events share a device and a process instance, so they fold into one incident.
        GuardianEvent Event(string id, string kind, int minute, Dictionary<string, string>? data = null) => new()
        { EventId = id, DeviceId = "pc", ProcessInstanceId = "boot:1", Image = @"C:\Users\u\Downloads\miner.exe", Kind = kind, EventTime = DateTimeOffset.UtcNow.AddMinutes(minute), Data = data ?? [] };
        var events = new List<GuardianEvent> { Event("s", "process_start", -5), Event("c", "network_connect", -4, new() { ["DestinationPort"] = "3333" }) };
        // Two separate engines replay the same list. Event ids are fixed, so the second pass adds
        // no events and no second incident.
        new IncidentEngine(store).Replay(events);
        new IncidentEngine(store).Replay(events);
        Assert.Equal(2, store.GetEvents(false).Count);
        var incident = Assert.Single(store.GetIncidents(false));
        // StableId derives the id from a prefix and a live/device/process-instance key, so the
        // expected id can be computed without reading it back.
        Assert.Equal(IncidentEngine.StableId("inc-", "live/pc/boot:1"), incident.IncidentId);
        Assert.NotNull(store.GetValue("live:detection:last-evaluated-at"));
    }
}
