using Guardian.Core.Updates;
using Guardian.Updater;

// The service starts one run per offered update:
//   Guardian.Updater --version V --url URL --sha256 HEX --size BYTES --current V
// State goes to ProgramDataAcl.ProtectedRoot\updates\state.json. Exit code: 0 Succeeded, 1 Failed,
// 2 nothing installed (not an upgrade, or rolled back to the running version), 64 bad arguments.
var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

if (!options.TryGetValue("version", out var version) || !options.TryGetValue("url", out var url)
    || !options.TryGetValue("sha256", out var sha256) || !options.TryGetValue("current", out var current)
    || !long.TryParse(options.GetValueOrDefault("size"), out long size) || size <= 0)
{
    Console.Error.WriteLine("usage: Guardian.Updater --version V --url URL --sha256 HEX --size BYTES --current V");
    return 64;
}

using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
var actions = new WindowsUpdateActions(http);
var store = new UpdateStateStore();
var machine = await UpdateRecovery.RecoverAsync(store, actions, InstallLayout.ProgramFilesRoot);
var state = await new UpdateOrchestrator(machine, actions, store, requireAuthenticode: OperatingSystem.IsWindows())
    .RunAsync(new UpdateManifest(version, url, sha256, size), current);
Console.WriteLine($"{state.Phase} current={state.CurrentVersion} error={state.LastError} state={store.Path}");
return state.Phase switch { UpdatePhase.Succeeded => 0, UpdatePhase.Failed => 1, _ => 2 };
