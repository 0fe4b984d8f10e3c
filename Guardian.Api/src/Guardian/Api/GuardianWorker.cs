/*
 * Runs two background loops side by side until the host stops: one collects sensor data on a
 * schedule or on demand and prunes the store, the other drains the investigation queue. Both loops
 * log and audit ordinary failures and retry on the next tick, leaving only shutdown cancellation
 * to end them.
 */
namespace Guardian.Api;

using Guardian.Core;
using Guardian.Infrastructure;

using System.Security.Cryptography;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;


public sealed class GuardianWorker(
    ApiRuntime runtime,
    InvestigationQueue investigations,
    CollectionDiagnostics diagnostics,
    ILogger<GuardianWorker> logger) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(CollectLoop(stoppingToken), InvestigationLoop(stoppingToken));

    private async Task CollectLoop(CancellationToken stoppingToken)
    {
        var collector = new WindowsCollector(runtime.Store);
        // Both deadlines start at now, so the first tick collects and prunes at once.
        var nextCollection = DateTimeOffset.UtcNow;
        var nextPrune = DateTimeOffset.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var settings = runtime.Store.GetSettings();
                diagnostics.Heartbeat(settings.CollectionEnabled);
                bool requested;
                // Reading and clearing the request flag under the shared lock means a request set
                // under the same lock cannot be lost between the read and the reset.
                lock (runtime.Sync)
                {
                    requested = runtime.CollectionRequested;
                    runtime.CollectionRequested = false;
                }
                // A request forces collection before the 20-second deadline, but nothing is
                // collected while collection is disabled, and the request flag is still cleared in
                // that case.
                if (settings.CollectionEnabled && (requested || DateTimeOffset.UtcNow >= nextCollection))
                {
                    diagnostics.Started();
                    await collector.CollectOnceAsync(stoppingToken);
                    // Settings are read again after collection so Completed sees any change made
                    // during the run.
                    diagnostics.Completed(runtime.Store.GetDevices().SelectMany(device => device.Sensors), runtime.Store.GetSettings());
                    nextCollection = DateTimeOffset.UtcNow.AddSeconds(20);
                }
                if (DateTimeOffset.UtcNow >= nextPrune)
                {
                    runtime.Store.Prune();
                    nextPrune = DateTimeOffset.UtcNow.AddMinutes(10);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure other than out-of-memory, including a cancellation not caused by
                // shutdown, is recorded and the loop continues after the delay.
                diagnostics.Failed(ex);
                LogFailure("collector", ex);
            }
            // The one-second delay sets the tick rate; shutdown during it ends the loop, after
            // which Stopped is reported.
            try { await Task.Delay(1000, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
        diagnostics.Stopped();
    }


    private async Task InvestigationLoop(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await investigations.ProcessNext(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { LogFailure("investigator", ex); }
            // Waits half a second between calls whether or not a job was processed.
            try { await Task.Delay(500, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }

    private void LogFailure(string operation, Exception exception)
    {
        logger.LogWarning("Background {Operation} failed ({ErrorType}); retrying on next tick.", operation, exception.GetType().Name);
        // Audit failures are swallowed so reporting an error can never throw out of a loop's catch
        // block.
        try { runtime.Store.Audit("service", operation + ".error", "local", exception.GetType().Name); }
        catch { }
    }
}
