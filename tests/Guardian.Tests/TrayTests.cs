/*
 * Tests the tray in four parts: its check on the browser launch URI, the restart schedule and
 * page-reload rule of ServiceRecoveryPolicy, and one end-to-end run. That run starts the tray
 * under Mono on a virtual X display, waits for the API it launches, clicks the console link and
 * then sends SIGINT. It builds a temporary tray/ and backend/ layout from the build output and
 * points HOME, PATH and GUARDIAN_PORT at it. It reads process details from /proc, so it needs
 * Linux with mono, script, xvfb-run and xdotool.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Guardian.Infrastructure;
using Guardian.Tray;
using Xunit;

namespace Guardian.Tests;

public class TrayTests
{
    [Theory]
    [InlineData("http://127.0.0.1:5188/#token=abc", true)]
    [InlineData("http://127.0.0.1:5188/#token=", false)]
    [InlineData("http://127.0.0.1:5189/#token=abc", false)]
    [InlineData("http://localhost:5188/#token=abc", false)]
    [InlineData("https://127.0.0.1:5188/#token=abc", false)]
    [InlineData("http://u@127.0.0.1:5188/#token=abc", false)]
    [InlineData("http://127.0.0.1:5188/x#token=abc", false)]
    [InlineData("http://127.0.0.1:5188/?q=1#token=abc", false)]
    [InlineData("http://127.0.0.1:5188/#other=abc", false)]
    [InlineData(null, false)]
    public void LaunchUriIsOnlyTheApiUrlOnThePortWithAToken(string? value, bool accepted)
    {
        // Each rejected row differs from the first in one part: an empty token, another port, a
        // host name, https, user info, a path, a query, another fragment key, or null.
        Assert.Equal(accepted, DesktopUriPolicy.TryParseLaunchUri(value, 5188, out var uri));
        // The fragment of the accepted URI is "#token=abc", and skipping the seven characters of
        // "#token=" leaves "abc".
        if (accepted) Assert.Equal("abc", uri.Fragment[7..]);
    }

    [Fact]
    public void RecoveryRestartsOnlyItsOwnChildAfter2And10And30SecondsThenStops()
    {
        var policy = new ServiceRecoveryPolicy();
        var t = DateTimeOffset.UnixEpoch;
        // Before Connected the policy refuses a restart whatever the first argument is.
        Assert.False(policy.ShouldRestart(false, t));
        Assert.False(policy.ShouldRestart(true, t));
        policy.Connected();
        // After Connected the expected schedule is: no restart at 1 or 2 seconds, one at 3, one at
        // 13 (10 later) and one at 43 (30 after 13). A repeat call at the same instant never
        // restarts twice.
        Assert.False(policy.ShouldRestart(true, t.AddSeconds(1)));
        Assert.False(policy.ShouldRestart(true, t.AddSeconds(2)));
        Assert.True(policy.ShouldRestart(true, t.AddSeconds(3)));
        Assert.False(policy.ShouldRestart(true, t.AddSeconds(3)));
        Assert.True(policy.ShouldRestart(true, t.AddSeconds(13)));
        Assert.False(policy.ShouldRestart(true, t.AddSeconds(13)));
        Assert.False(policy.ShouldRestart(true, t.AddSeconds(42)));
        Assert.True(policy.ShouldRestart(true, t.AddSeconds(43)));
        // Three restarts exhaust the policy, and it refuses even an hour later until ResetByUser
        // puts Attempts back to 0.
        Assert.True(policy.Exhausted);
        Assert.False(policy.ShouldRestart(true, t.AddHours(1)));
        policy.ResetByUser();
        Assert.Equal(0, policy.Attempts);
    }

    [Theory]
    [InlineData(false, "a", "a", true)]
    [InlineData(true, "a", "a", false)]
    [InlineData(true, "a", "b", true)]
    [InlineData(true, null, "a", true)]
    public void PageReloadsWhenNotConnectedOrTheLaunchUrlChanged(bool connected, string? previous, string current, bool reload) =>
        Assert.Equal(reload, ServiceRecoveryPolicy.RequiresPageRefresh(connected, previous, current));

    [Fact]
    public async Task TrayUnderMonoStartsTheApiOpensTheConsoleAndStopsTheApiOnExit()
    {
        // tests/Guardian.Tests/bin/<configuration>/net10.0 → the README's tray/ and backend/ layout.
        var bin = new DirectoryInfo(AppContext.BaseDirectory).Parent!;
        // bin is tests/Guardian.Tests/bin/<configuration>, so four parents up is the folder that
        // holds the project folders. bin.Name reuses the configuration name for the other
        // projects' output.
        var repo = bin.Parent!.Parent!.Parent!.Parent!.FullName;
        var root = Directory.CreateTempSubdirectory("guardian-tray-").FullName;
        Copy(Path.Combine(repo, "Guardian.Tray", "bin", bin.Name, "net48"), Path.Combine(root, "tray"));
        Copy(Path.Combine(repo, "Guardian.Api", "bin", bin.Name, "net10.0"), Path.Combine(root, "backend"));
        // The backend's native launcher is built without an extension, so the copy is given the
        // .exe name of the layout.
        File.Move(Path.Combine(root, "backend", "Guardian.Api"), Path.Combine(root, "backend", "Guardian.Api.exe"));
        // No GUARDIAN_DATA_DIR: the tray's default folder under HOME is handed to the API it starts.
        var data = Path.Combine(root, "home", ".local", "share", "AIGuardian");
        // A logging xdg-open stands in for the system browser.
        var opened = Path.Combine(root, "opened.txt");
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "bin", "xdg-open"), $"#!/bin/sh\necho \"$@\" >> {opened}\n");
        // 0b111_101_101 is mode 0755: the owner may read, write and run the script, and everyone
        // else may read and run it.
        File.SetUnixFileMode(Path.Combine(root, "bin", "xdg-open"), (UnixFileMode)0b111_101_101);
        // Binding to port 0 lets the OS pick a free loopback port, which is then released and
        // passed to the tray as GUARDIAN_PORT.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // script gives the tray a terminal, so SIGINT reaches it as Ctrl+C; the sleep keeps that
        // terminal open, so only the tray itself can stop the API.
        var start = new ProcessStartInfo("sh", ["-c", "exec script -qfc 'xvfb-run -a mono tray/Guardian.Tray.exe; sleep 30' /dev/null >/dev/null 2>&1 </dev/null"]) { WorkingDirectory = root };
        start.Environment.Remove("GUARDIAN_DATA_DIR");
        start.Environment["HOME"] = Path.Combine(root, "home");
        start.Environment["PATH"] = Path.Combine(root, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["GUARDIAN_PORT"] = port.ToString();
        using var tray = Process.Start(start)!;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            var api = 0;
            // Polls up to 120 times at 500 ms, about a minute. The store may not exist yet and the
            // API may not answer, so any exception just means try again. The loop ends once the
            // store holds a numeric service:pid and /health succeeds.
            for (var i = 0; i < 120 && api == 0; i++)
            {
                await Task.Delay(500);
                try
                {
                    using (var store = new GuardianStore(data, readOnly: true))
                        if (int.TryParse(store.GetValue("service:pid"), out var pid) && (await http.GetAsync($"http://127.0.0.1:{port}/health")).IsSuccessStatusCode) api = pid;
                }
                catch (Exception) { }
            }
            Assert.NotEqual(0, api);
            // The field after the state in /proc/<pid>/stat is the parent pid, so this finds the
            // process that started the API and checks it is the tray.
            var trayPid = int.Parse(Stat(api).Split(' ')[1]);
            Assert.Contains("Guardian.Tray.exe", File.ReadAllText($"/proc/{trayPid}/cmdline"));
            // A click on the console link (bottom right of the 560x260 window) opens the launch URL.
            var click = new ProcessStartInfo("xdotool", ["search", "--sync", "--name", "^AI Guardian$", "mousemove", "--window", "%1", "525", "238", "click", "1"]);
            // xdotool must talk to the same Xvfb display, so DISPLAY and XAUTHORITY are copied
            // from the tray's NUL-separated NAME=value environment.
            foreach (var variable in File.ReadAllText($"/proc/{trayPid}/environ").Split('\0').Where(v => v.StartsWith("DISPLAY=") || v.StartsWith("XAUTHORITY=")))
                click.Environment[variable[..variable.IndexOf('=')]] = variable[(variable.IndexOf('=') + 1)..];
            // Clicks up to 20 times, 500 ms apart, until the stub xdg-open has logged the URL it
            // was handed.
            for (var i = 0; i < 20 && !File.Exists(opened); i++)
            {
                Process.Start(click)!.WaitForExit();
                await Task.Delay(500);
            }
            Assert.Contains($"http://127.0.0.1:{port}/#token=", File.ReadAllText(opened));
            Process.Start("kill", ["-INT", trayPid.ToString()])!.WaitForExit();
            // Waits up to 40 × 250 ms = 10 s for the API to exit after the tray receives SIGINT.
            for (var i = 0; i < 40 && Alive(api); i++) await Task.Delay(250);
            Assert.False(Alive(api));
        }
        finally { if (!tray.HasExited) tray.Kill(entireProcessTree: true); }
    }

    /// <summary>
    /// Recreates every file under from at the same relative path under to. File.Copy without
    /// overwrite throws if a target already exists.
    /// </summary>
    static void Copy(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Skips past the last ')' and the space after it, because the process name in parentheses may
    /// itself hold spaces or ')'. For "812 (Guardian.Api.exe) S 790 ..." this returns "S 790 ...".
    /// </summary>
    static string Stat(int pid) { var stat = File.ReadAllText($"/proc/{pid}/stat"); return stat[(stat.LastIndexOf(')') + 2)..]; }

    static bool Alive(int pid)
    {
        // A zombie (state 'Z') counts as dead, and so does a missing /proc entry, which throws an
        // IOException.
        try { return Stat(pid)[0] != 'Z'; }
        catch (IOException) { return false; }
    }
}
