/*
 * Tests GuardianStore on a fresh directory each time. Demo and live data sit in separate scopes
 * selected by a boolean, and deletion and pruning respect those scopes. A read-only opening
 * neither creates a store nor writes, yet it sees values written later through another opening.
 */
using Guardian.Core;
using Guardian.Infrastructure;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Guardian.Tests;

public class GuardianStoreTests
{
    static string NewDir() => Path.Combine(Path.GetTempPath(), "guardian-store-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void ScopesStayApartAndDemoDeleteAllowsReseed()
    {
        // Seed writes into the demo scope, and the saves made here land in the live scope, so each
        // scope lists exactly one device.
        using var store = new GuardianStore(NewDir());
        DemoScenario.Seed(store);
        store.SaveDevice(new DeviceInfo { DeviceId = "live-pc" });
        store.SaveAction(new ActionRecord { ActionId = "live-a" });
        Assert.Equal("live-pc", Assert.Single(store.GetDevices(false)).DeviceId);
        Assert.Equal("demo-workstation-01", Assert.Single(store.GetDevices(true)).DeviceId);
        Assert.Single(store.GetActions(false));
        // Deleting the demo scope leaves the live device and lets Seed run again. Deleting the
        // live scope later leaves the demo devices.
        store.DeleteData(true);
        Assert.Empty(store.GetIncidents(true));
        Assert.Empty(store.GetEvents(true));
        Assert.Single(store.GetDevices(false));
        DemoScenario.Seed(store);
        Assert.NotEmpty(store.GetIncidents(true));
        store.DeleteData(false);
        Assert.Empty(store.GetDevices(false));
        Assert.NotEmpty(store.GetDevices(true));
    }

    [Fact]
    public void PruneDropsOnlyExpiredLiveEvents()
    {
        using var store = new GuardianStore(NewDir());
        // With one hour of retention, the live event two hours old is pruned and the current one
        // is kept. The equally old demo event survives because Prune touches only live rows.
        store.SaveSettings(new GuardianSettings { RetentionHours = 1 });
        GuardianEvent Event(string id, int hours, bool demo) => new() { EventId = id, EventTime = DateTimeOffset.UtcNow.AddHours(hours), IsDemo = demo };
        store.AddEvents([Event("old", -2, false), Event("new", 0, false), Event("demo-old", -2, true)]);
        store.Prune();
        Assert.Equal("new", Assert.Single(store.GetEvents(false)).EventId);
        Assert.Single(store.GetEvents(true));
    }

    [Fact]
    public void ReadOnlyOpeningNeverCreatesAndCannotWrite()
    {
        var missing = NewDir();
        // Opening a missing directory read-only throws, and the directory is not created.
        Assert.ThrowsAny<Exception>(() => new GuardianStore(missing, readOnly: true));
        Assert.False(Directory.Exists(missing));
        var dir = NewDir();
        using var writer = new GuardianStore(dir);
        writer.SetValue("service:launch-url", "http://127.0.0.1:5188/#token=x");
        using var reader = new GuardianStore(dir, readOnly: true);
        Assert.Equal("http://127.0.0.1:5188/#token=x", reader.GetValue("service:launch-url"));
        // The reader rejects writes with SqliteException, yet it reads a value the writer sets
        // after the reader opened.
        Assert.Throws<SqliteException>(() => reader.SetValue("k", "v"));
        writer.SetValue("setup.completed", "true");
        Assert.Equal("true", reader.GetValue("setup.completed"));
    }
}
