/*
 * Runs the built Guardian.Agent.dll as a child process through dotnet exec with the status,
 * collect, replay, uninstall-check and setup-apply commands, each against a fresh temporary data
 * folder. Each test checks exit codes and output, and some open GuardianStore directly between
 * runs to set up state or read back what the command wrote.
 */
using System.Diagnostics;
using Guardian.Core;
using Guardian.Infrastructure;
using Xunit;

namespace Guardian.Tests;

public class AgentCommandTests
{
    /// <summary>
    /// Only builds a unique path and does not create it; status and uninstall-check depend on the
    /// folder not existing beforehand.
    /// </summary>
    static string NewDir() => Path.Combine(Path.GetTempPath(), "guardian-agent-" + Guid.NewGuid().ToString("N"));

    static (int Code, string Out, string Err) Agent(params string[] args)
    {
        // Uses DOTNET_HOST_PATH when it is set, otherwise dotnet found on PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("exec"); start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Guardian.Agent.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // stdout is drained asynchronously while stderr is read to its end, so neither pipe can
        // fill up and block the child before it exits.
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    [Fact]
    public void StatusCreatesStoreAndReportsCounts()
    {
        var dir = NewDir();
        var (code, output, _) = Agent("status", "--data-dir", dir);
        Assert.Equal(0, code);
        // Pins the reported version, so this assertion must change with each release.
        Assert.Contains("\"version\": \"0.3.0\"", output);
        Assert.Contains("\"events\": 0", output);
        Assert.True(File.Exists(Path.Combine(dir, "guardian.db")));
    }

    [Fact]
    public void CollectNeedsConsentAndIsUnsupportedOffWindows()
    {
        // Returns early on Windows and passes there without checking anything.
        if (OperatingSystem.IsWindows()) return;
        var dir = NewDir();
        // Opening and disposing the store creates it with default settings, which leave collection
        // consent off, so the next run exits with 1.
        using (var store = new GuardianStore(dir)) { }
        Assert.Equal(1, Agent("collect", "--data-dir", dir).Code);
        using (var store = new GuardianStore(dir)) store.SaveSettings(new GuardianSettings { CollectionEnabled = true });
        var (code, output, _) = Agent("collect", "--data-dir", dir);
        Assert.Equal(0, code);
        Assert.Contains("\"status\": \"unavailable\"", output);
    }

    [Fact]
    public void ReplayImportsIntoDemoScopeOnce()
    {
        var dir = NewDir(); Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "events.jsonl");
        File.WriteAllLines(file, [
            """{"eventId":"e1","deviceId":"pc","processInstanceId":"p1","image":"C:\\Users\\u\\AppData\\Local\\Temp\\x.exe","kind":"process_start","summary":"start password=hunter2"}""",
            """{"eventId":"e2","deviceId":"pc","processInstanceId":"p1","image":"C:\\Users\\u\\AppData\\Local\\Temp\\x.exe","kind":"antivirus_detection","summary":"detected"}"""]);
        Assert.Equal(0, Agent("replay", file, "--data-dir", dir).Code);
        // A second import of the same file must add nothing, as the count of two below shows.
        Assert.Equal(0, Agent("replay", file, "--data-dir", dir).Code);
        using var store = new GuardianStore(dir);
        var events = store.GetEvents(true);
        Assert.Equal(2, events.Count);
        Assert.All(events, e => Assert.StartsWith("replay-", e.EventId));
        // The first line's summary carries password=hunter2, which must not survive the import.
        Assert.DoesNotContain(events, e => e.Summary.Contains("hunter2"));
        Assert.Empty(store.GetEvents(false));
        // The replayed device "pc" is stored as "replay-pc", and the two events end up in a single
        // demo incident.
        Assert.Equal("replay-pc", Assert.Single(store.GetIncidents(true)).DeviceId);
    }

    [Theory]
    [InlineData("missing", 0)]
    [InlineData("clear", 0)]
    [InlineData("unresolved", 3)]
    [InlineData("unreadable", 1)]
    public void UninstallCheckExitCodes(string state, int expected)
    {
        var dir = NewDir();
        // A folder occupying the database file's path makes the store unreadable, which should
        // give exit code 1.
        if (state == "unreadable") Directory.CreateDirectory(Path.Combine(dir, "guardian.db"));
        else if (state != "missing")
        {
            using var store = new GuardianStore(dir);
            // A completed network block counts as unresolved (exit 3), while a rolled-back one
            // counts as clear (exit 0).
            store.SaveAction(new ActionRecord { ActionId = "a1", PlaybookId = "PB_NETWORK_BLOCK_01", State = state == "unresolved" ? "completed" : "rolled_back" });
        }
        Assert.Equal(expected, Agent("uninstall-check", "--data-dir", dir).Code);
        // In the missing case the check must not create the data folder.
        if (state == "missing") Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void SetupApplyIsRefusedWithoutChange()
    {
        var dir = NewDir();
        // An unknown operation is refused with exit code 1 before any database is created.
        Assert.Equal(1, Agent("setup-apply", "op1", "--data-dir", dir).Code);
        Assert.False(File.Exists(Path.Combine(dir, "guardian.db")));
        using (var store = new GuardianStore(dir))
            store.SaveSetupOperation(new SetupOperation { OperationId = "op1", OperationKind = "firewall-enable", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
        var (code, _, error) = Agent("setup-apply", "op1", "--data-dir", dir);
        Assert.NotEqual(0, code);
        Assert.NotEmpty(error);
        using var check = new GuardianStore(dir, readOnly: true);
        // Off Windows the failed apply must leave the stored operation approved; on Windows only
        // the nonzero exit and the error text are checked.
        if (!OperatingSystem.IsWindows()) Assert.Equal("approved", check.GetSetupOperation("op1")!.State);
    }
}
