/*
 * Runs the built service as a separate dotnet process and watches it from outside, through its
 * daily log file, the cloud inbox, the named pipe and its exit code. The long test plants a fake
 * remote-tool process and a pending payment webhook, waits until every expected start-up line
 * appears in the log, queries status over the pipe, then sends SIGTERM and expects exit code 0.
 * The theory starts the program with one one-shot switch at a time and checks its exit code and
 * the uninstall-stop marker. The collection attribute keeps these tests from running in parallel
 * with other tests in the same pipe collection.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Guardian.Cloud;
using Guardian.Core.Ipc;
using Guardian.Core.Models;
using Guardian.Core.Updates;
using Guardian.Service;
using Xunit;

namespace Guardian.Tests.Service;

/// <summary>
/// The built service program (dotnet Guardian.Service.dll) as the README starts it. Its data root is
/// CommonApplicationData (/usr/share here as root), which the code does not let a test move.
/// </summary>
[Collection("service pipe")]
public sealed class ServiceStartTests
{
    /// <summary>
    /// Starts dotnet with the service assembly from the test output directory and adds each
    /// argument separately through ArgumentList, so no manual quoting is needed.
    /// </summary>
    private static Process Start(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Guardian.Service.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    private static async Task<int> ExitCodeAsync(Process process)
    {
        // Waits at most 30 seconds; if the process is still running, the cancellation throws and
        // the test fails instead of hanging.
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        return process.ExitCode;
    }

    [Fact]
    public async Task Starts_every_hosted_service_sees_a_remote_tool_answers_status_and_stops_cleanly()
    {
        var log = Path.Combine(GuardianPaths.LogsDirectory, $"guardian-service-{DateTime.Now:yyyyMMdd}.log");
        // Remembers the current length of the log so that only text written by this run is
        // searched, since the daily log may already hold earlier runs.
        var offset = File.Exists(log) ? new FileInfo(log).Length : 0;
        var tool = Path.Combine(Path.GetTempPath(), "guardian-start-" + Guid.NewGuid().ToString("N"), "AnyDesk");
        Directory.CreateDirectory(Path.GetDirectoryName(tool)!);
        // A copy of sleep under the tool's executable name gives the service a live process to
        // detect; it runs for 120 seconds unless it is killed.
        File.Copy("/bin/sleep", tool);
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var cloud = CloudStorageRoot.FromProgramData();
        var webhook = "evt_" + Guid.NewGuid().ToString("N");
        var pending = Path.Combine(cloud.CloudInboxDirectory, "payment-webhooks", webhook + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(pending)!);
        // Places a webhook envelope in the inbox before start-up; later the file must be gone and
        // the log must report it as recorded.
        File.WriteAllText(pending, CloudJson.Serialize(new PaymentWebhookEnvelope(webhook, "checkout.session.completed", "stripe-like", DateTimeOffset.UtcNow)));
        using var service = Start();
        using var anyDesk = Process.Start(tool, "120");
        try
        {
            string[] expected = ["Guardian.Service ready", "Realtime ProcessStarted sensor started", "Process reconcile started",
                "Persistence monitor started", "Post-remediation watch started", "Named pipe server listening",
                "Agent lifecycle supervisor started", "Intelligence update check started", "Commercial sync started",
                "Application started", "RemoteToolFirstSeen tool=anydesk", $"Device {Environment.MachineName} registered",
                $"Payment webhook {webhook}.json: recorded"];
            var text = "";
            // Polls every 500 ms for up to 60 rounds, about 30 seconds, and re-reads from the
            // saved offset until every expected line is present.
            for (var i = 0; i < 60 && !expected.All(text.Contains); i++)
            {
                await Task.Delay(500);
                // Sharing ReadWrite and Delete lets the test open the log while the service still
                // holds it open for writing.
                using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                stream.Seek(offset, SeekOrigin.Begin);
                text = await new StreamReader(stream).ReadToEndAsync();
            }
            Assert.All(expected, line => Assert.Contains(line, text));
            Assert.False(File.Exists(pending));

            using var pipe = new NamedPipeClientStream(".", IpcProtocol.PipeShortName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            // Sends one framed Status request with an empty payload and reads one framed reply,
            // whose device id must be the machine name.
            await IpcFraming.WriteUtf8Async(pipe, JsonSerializer.Serialize(IpcEnvelope.Create(IpcMessageType.Status, new { }), IpcSerializer.Options), default);
            var reply = JsonSerializer.Deserialize<IpcEnvelope>((await IpcFraming.ReadUtf8Async(pipe, default))!, IpcSerializer.Options)!;
            Assert.Equal(IpcMessageType.Status, reply.MessageType);
            Assert.Equal(Environment.MachineName, reply.Payload.GetProperty("deviceId").GetString());

            // SIGTERM lets the host run its normal shutdown, and exit code 0 shows that the stop
            // path completed.
            Process.Start("kill", ["-TERM", service.Id.ToString()])!.WaitForExit();
            Assert.Equal(0, await ExitCodeAsync(service));
        }
        finally
        {
            if (!service.HasExited)
                service.Kill();
            anyDesk.Kill();
            Directory.Delete(Path.GetDirectoryName(tool)!, recursive: true);
            File.Delete(pending);
            // Removes the webhook from both the inbox and the payment-webhooks directory,
            // whichever one holds it after the run.
            File.Delete(Path.Combine(cloud.PaymentWebhooksDirectory, webhook + ".json"));
        }
    }

    /// <summary>With no device link stored, notify and restore have nothing to do and commit has no backup to post.</summary>
    [Theory]
    [InlineData("--notify-uninstalling", 0)]
    [InlineData("--commit-uninstalling", 1)]
    [InlineData("--restore-device-link", 0)]
    [InlineData("--mark-uninstall-stop", 0)]
    [InlineData("--clear-uninstall-stop", 0)]
    public async Task A_one_shot_switch_runs_its_helper_and_exits_with_its_code(string argument, int exitCode)
    {
        try
        {
            using var process = Start(argument);
            Assert.Equal(exitCode, await ExitCodeAsync(process));
            // Only the mark switch may leave the marker set; the finally block clears it so that
            // no case leaves the marker behind for the next case or other tests.
            Assert.Equal(argument == "--mark-uninstall-stop", UninstallStopMarker.IsSet());
        }
        finally
        {
            UninstallStopMarker.Clear();
        }
    }
}
