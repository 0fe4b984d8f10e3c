/*
 * Runs UpdateOrchestrator and UpdateRecovery end to end against a loopback HttpListener that
 * returns the same bytes for every request. CopyInstall keeps the real download, backup and
 * restore steps. Each test gets its own temp folder: an install folder with app.txt at 1.0.0, and
 * an updates folder for the state, staging, backup, floor and failed-version files. One test also
 * runs the built Guardian.Updater program as a child process to check its exit codes and output.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Guardian.Core.Updates;
using Guardian.Updater;
using Xunit;

namespace Guardian.Tests;

/// <summary>
/// One update run against a loopback server; the install "package" is a text file holding its version.
/// </summary>
// The orchestrator writes the machine-wide update stop marker, which the service tests read.
[Collection("service pipe")]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The package's content equals the offered version, so a finished install leaves app.txt
    /// reading "2.0.0".
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("2.0.0");
    private readonly string _dir = Directory.CreateTempSubdirectory("guardian-updater-").FullName;
    private readonly HttpListener _server = new();
    private readonly string _url;

    public UpdaterTests()
    {
        // Finds a free loopback port by binding to port 0 and then releasing it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        _url = $"http://127.0.0.1:{port}/Guardian-2.0.0.msi";
        // Answers every request with the package until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await _server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Package);
                context.Response.Close();
            }
        });
        Directory.CreateDirectory(Install);
        File.WriteAllText(App, "1.0.0");
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_dir, true);
        UpdateStopMarker.Clear(); // the orchestrator writes it at the machine's default path
    }

    private string Install => Path.Combine(_dir, "install");
    private string App => Path.Combine(Install, "app.txt");
    private string Updates => Path.Combine(_dir, "updates");
    private string Floor => Path.Combine(Updates, "min-version.txt");
    /// <summary>
    /// Each access makes a new store over the same state.json, so a test reads whatever the
    /// orchestrator saved.
    /// </summary>
    private UpdateStateStore Store => new(Path.Combine(Updates, "state.json"));

    /// <summary>
    /// By default the hash and size are those of Package, so the download passes verification.
    /// </summary>
    private UpdateManifest Manifest(string version = "2.0.0", string? sha256 = null) =>
        new(version, _url, sha256 ?? Convert.ToHexString(SHA256.HashData(Package)), Package.Length);

    /// <summary>
    /// Every run starts from installed version 1.0.0 in the test's folders, and a test can pass in
    /// a recovered machine.
    /// </summary>
    private Task<UpdateState> RunAsync(UpdateManifest manifest, bool failInstall = false, UpdateStateMachine? machine = null) =>
        new UpdateOrchestrator(machine ?? new(), new CopyInstall(failInstall), Store, Install,
                Path.Combine(Updates, "staging"), Path.Combine(Updates, "backup"),
                floorPath: Floor, completionMarkerPath: Path.Combine(_dir, "done.txt"))
            .RunAsync(manifest, "1.0.0");

    [Fact]
    public async Task Update_downloads_verifies_installs_and_raises_the_floor()
    {
        var state = await RunAsync(Manifest());

        Assert.Equal((UpdatePhase.Succeeded, "2.0.0"), (state.Phase, state.CurrentVersion));
        Assert.Equal("2.0.0", File.ReadAllText(App));
        // A successful install raises the version floor to the version just installed.
        Assert.Equal(new Version(2, 0, 0), UpdateVersionFloor.Read(Floor));
        Assert.Equal(state.History, Store.Load().History);
        // The backup folder is expected to exist and to be empty after success.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Updates, "backup")));
    }

    [Fact]
    public async Task Wrong_hash_fails_without_touching_the_install_folder()
    {
        // A hash that doesn't match the package fails at verification. The install stays at 1.0.0,
        // no backup folder is created and 2.0.0 is recorded as a failed version.
        var state = await RunAsync(Manifest(sha256: new string('0', 64)));

        Assert.Equal((UpdatePhase.Failed, "sha256_mismatch"), (state.Phase, state.LastError));
        Assert.Equal("1.0.0", File.ReadAllText(App));
        Assert.False(Directory.Exists(Path.Combine(Updates, "backup")));
        Assert.True(UpdateFailedVersions.Contains("2.0.0", Path.Combine(Updates, "failed-versions.txt")));
    }

    [Fact]
    public async Task Failing_install_rolls_back_and_restores_the_backup()
    {
        // ApplyPackage copies 2.0.0 over app.txt before it throws, so reading 1.0.0 below shows
        // the backup was restored. The phase then returns to Idle with the error kept.
        var state = await RunAsync(Manifest(), failInstall: true);

        Assert.Equal((UpdatePhase.Idle, "install_failed"), (state.Phase, state.LastError));
        Assert.Contains(state.History, t => t.To == UpdatePhase.RollingBack);
        Assert.Equal("1.0.0", File.ReadAllText(App));
    }

    [Theory]
    [InlineData("0.9.0", "0.0.0")]
    [InlineData("1.0.0", "0.0.0")]
    [InlineData("2.0.0", "3.0.0")]
    public async Task Downgrade_or_release_below_the_floor_is_refused(string offered, string floor)
    {
        // 0.9.0 is older than the current 1.0.0 and 1.0.0 is equal to it. 2.0.0 is newer but below
        // a 3.0.0 floor. Each is refused before any staging, and no target version is set.
        UpdateVersionFloor.RaiseTo(floor, Floor);

        var state = await RunAsync(Manifest(offered));

        Assert.Equal((UpdatePhase.Idle, null), (state.Phase, state.TargetVersion));
        Assert.False(Directory.Exists(Path.Combine(Updates, "staging")));
    }

    [Theory]
    [InlineData(UpdatePhase.Failed, "half")]
    [InlineData(UpdatePhase.Succeeded, "half")]
    [InlineData(UpdatePhase.Installing, "1.0.0")]
    public async Task Restart_after_a_saved_state_recovers_and_can_update_again(UpdatePhase saved, string recovered)
    {
        // The saved state names this folder as its backup. It holds app.txt at 1.0.0 while the
        // install holds "half".
        string backup = Directory.CreateDirectory(Path.Combine(_dir, "kept")).FullName;
        File.WriteAllText(Path.Combine(backup, "app.txt"), "1.0.0");
        File.WriteAllText(App, "half");
        Store.Save(new UpdateState(saved, "1.0.0", "2.0.0", null, backup, "x", []));

        var machine = await UpdateRecovery.RecoverAsync(Store, new CopyInstall(false), Install);

        // Saved Failed or Succeeded states leave the install as it is, while a saved Installing
        // state is rolled back from the backup. Every row ends Idle.
        Assert.Equal((UpdatePhase.Idle, recovered), (Store.Load().Phase, File.ReadAllText(App)));
        // The machine returned by recovery must still carry a new update through to success.
        Assert.Equal(UpdatePhase.Succeeded, (await RunAsync(Manifest(), machine: machine)).Phase);
    }

    [Fact]
    public void Updater_program_refuses_a_bad_size_and_fails_a_size_mismatch_before_the_install_folder()
    {
        // Off Windows the install folder is QuasaRex/Guardian under the working folder.
        string install = Directory.CreateDirectory(Path.Combine(_dir, "QuasaRex", "Guardian")).FullName;
        File.WriteAllText(Path.Combine(install, "app.txt"), "1.0.0");
        (int, string) Updater(string size)
        {
            // DOTNET_HOST_PATH names the dotnet executable when the test host sets it, and the
            // bare "dotnet" on PATH is used otherwise.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "Guardian.Updater.dll"), "--version", "9.9.9",
                "--url", _url, "--sha256", Convert.ToHexString(SHA256.HashData(Package)), "--size", size, "--current", "1.0.0" })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Standard output is read asynchronously while standard error is drained, so neither
            // redirected pipe can fill up and block the child.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output.Result);
        }

        // A negative size is refused with exit code 64.
        Assert.Equal(64, Updater("-5").Item1);
        // A size one byte larger than the served package fails with exit code 1 and
        // error=size_mismatch. The install folder still holds only app.txt at 1.0.0.
        var (code, output) = Updater((Package.Length + 1).ToString());
        Assert.Equal(1, code);
        Assert.Contains("error=size_mismatch", output);
        Assert.Equal(["app.txt"], Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(install, "app.txt")));
    }

    /// <summary>The real download, backup and restore; install copies the package over app.txt.</summary>
    private sealed class CopyInstall(bool fail) : IUpdateActions
    {
        private readonly WindowsUpdateActions _real = new(new HttpClient());

        public Task<string> DownloadAsync(UpdateManifest manifest, string dir, CancellationToken ct) => _real.DownloadAsync(manifest, dir, ct);

        /// <summary>
        /// Stopping and starting are no-ops because no real processes take part.
        /// </summary>
        public Task StopProtectedProcessesAsync(CancellationToken ct) => Task.CompletedTask;

        public Task<string> CreateBackupAsync(string install, string backup, CancellationToken ct) => _real.CreateBackupAsync(install, backup, ct);

        public Task ApplyPackageAsync(string package, string install, CancellationToken ct)
        {
            File.Copy(package, Path.Combine(install, "app.txt"), true);
            // The copy happens before the throw, so a failing install leaves a changed app.txt for
            // the rollback to undo.
            return fail ? throw new IOException("install_failed") : Task.CompletedTask;
        }

        public Task StartProtectedProcessesAsync(CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// The package is a text file holding its version, so confirming means comparing the file's
        /// text with the version.
        /// </summary>
        public Task ConfirmInstalledVersionAsync(string version, string install, CancellationToken ct) =>
            File.ReadAllText(Path.Combine(install, "app.txt")) == version ? Task.CompletedTask : throw new InvalidOperationException("version_mismatch");

        public Task RestoreBackupAsync(string backup, string install, CancellationToken ct) => _real.RestoreBackupAsync(backup, install, ct);
    }
}
