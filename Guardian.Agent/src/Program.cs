/*
 * Runs the agent's command line. It takes the data directory from the GUARDIAN_DATA_DIR variable
 * or the --data-dir flag, then dispatches on the first remaining argument, defaulting to status.
 * Help and uninstall-check finish before any store is opened, while the other commands share one
 * GuardianStore that is disposed on exit. Failures other than out-of-memory print a redacted
 * message and return exit code 1.
 */
using System.Text.Json;
using Guardian.Core;
using Guardian.Infrastructure;

Console.OutputEncoding = System.Text.Encoding.UTF8;
var argv = args.ToList();
var dataDir = Environment.GetEnvironmentVariable("GUARDIAN_DATA_DIR") ?? GuardianStore.DefaultDataDirectory;
// The flag overrides the environment variable, and only its first occurrence is handled. Removing
// both the flag and its value keeps the mode at argv[0] and its argument at argv[1], wherever
// --data-dir appeared.
var dataDirIndex = argv.IndexOf("--data-dir"); if (dataDirIndex >= 0)
{
    // Exit code 2 marks this missing-value case, apart from 1 for other failures.
    if (dataDirIndex + 1 >= argv.Count) { Console.Error.WriteLine("--data-dir requires a path."); return 2; }
    dataDir = argv[dataDirIndex + 1]; argv.RemoveRange(dataDirIndex, 2);
}
var mode = argv.FirstOrDefault() ?? "status";
if (mode is "help" or "--help" or "-h") { Console.WriteLine("Guardian Agent 0.3.0\n  status\n  collect (requires individual sensor consent)\n  replay FILE.json|FILE.jsonl (isolated test data only)\n  uninstall-check (read-only; exit 0=clear, 3=unresolved network actions, 1=unreadable)\n  setup-apply OPERATION_ID (finite enable-only OS setting; persisted individual approval and elevation required)\n  --data-dir DIRECTORY"); return 0; }
// Runs outside the try block and without opening the store, so its own exit codes reach the caller
// unchanged.
if (mode == "uninstall-check") { var result = GuardianUninstallCheck.Check(dataDir); (result.ExitCode == 0 ? Console.Out : Console.Error).WriteLine(result.Message); return result.ExitCode; }
try
{
    // Checked before the store is constructed, so setup-apply fails on a directory that has no
    // guardian.db yet.
    if (mode == "setup-apply" && !File.Exists(Path.Combine(dataDir, "guardian.db"))) throw new InvalidOperationException("기존 저장소의 개별 설정 승인이 필요합니다.");
    using var store = new GuardianStore(dataDir);
    switch (mode)
    {
        case "status":
            // Copying GuardianStore.Json before setting WriteIndented leaves the shared options
            // unchanged.
            Console.WriteLine(JsonSerializer.Serialize(new { version = "0.3.0", dataDir, settings = store.GetSettings(), devices = store.GetDevices(false), events = store.GetEvents(false, 50000).Count, incidents = store.GetIncidents(false).Count, storageBytes = store.GetStorageBytes() }, new JsonSerializerOptions(GuardianStore.Json) { WriteIndented = true }));
            break;
        case "setup-apply":
            if (argv.Count != 2) throw new ArgumentException("setup-apply requires exactly one operation ID.");
            // The token bounds the operation at 150 seconds, and the executor's exit code is
            // returned directly instead of the 0 below.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(150)))
            {
                var result = await WindowsSetupExecutor.ApplyAsync(store, argv[1], timeout.Token);
                (result.ExitCode == 0 ? Console.Out : Console.Error).WriteLine(result.Message);
                return result.ExitCode;
            }
        case "collect":
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45))) await new WindowsCollector(store).CollectOnceAsync(timeout.Token);
            // Devices are printed from the store after collection, not from a value returned by
            // the collector.
            Console.WriteLine(JsonSerializer.Serialize(store.GetDevices(false), new JsonSerializerOptions(GuardianStore.Json) { WriteIndented = true }));
            break;
        case "replay":
            if (argv.Count < 2) throw new ArgumentException("replay requires a JSON array or JSONL file.");
            var replayFile = new FileInfo(argv[1]); if (!replayFile.Exists || replayFile.Length > 16 * 1024 * 1024) throw new ArgumentException("Replay file must exist and be at most 16 MiB.");
            var replayText = await File.ReadAllTextAsync(replayFile.FullName);
            // A leading '[' after trimmed whitespace selects whole-array parsing. Otherwise each
            // non-empty line is one event, and a line that deserializes to null aborts the whole
            // replay.
            var records = replayText.TrimStart().StartsWith('[') ? JsonSerializer.Deserialize<List<GuardianEvent>>(replayText, GuardianStore.Json) ?? [] : replayText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonSerializer.Deserialize<GuardianEvent>(line, GuardianStore.Json) ?? throw new InvalidDataException("Invalid JSONL event.")).ToList();
            if (records.Count > 10000) throw new ArgumentException("Replay is limited to 10,000 events per file.");
            // Each record is flagged as demo and given prefixed IDs, so device "pc1" becomes
            // "replay-pc1", and its summary is redacted before the engine sees it.
            foreach (var record in records) { record.IsDemo = true; record.EventId = "replay-" + record.EventId; record.DeviceId = "replay-" + record.DeviceId; record.Summary = "[재생] " + EvidenceRedactor.Redact(record.Summary); }
            new IncidentEngine(store).Replay(records);
            store.Audit("local-user", "replay.completed", "demo", $"Imported {records.Count} inert test records.");
            Console.WriteLine($"Replayed {records.Count} records into isolated demo scope. No host actions executed.");
            break;
        default:
            throw new ArgumentException("Unknown command. Use --help.");
    }
    return 0;
}
catch (Exception error) when (error is not OutOfMemoryException) { Console.Error.WriteLine("Guardian: " + EvidenceRedactor.Redact(error.Message)); return 1; }
