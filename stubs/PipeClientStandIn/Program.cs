// Stand-in for the agent's or desktop's process as the service's pipe attestation sees it: copied
// under the install folder as Guardian.Agent.exe or Guardian.Desktop.exe, it connects to the pipe
// named by its argument and copies stdin to the pipe and the pipe to stdout, byte for byte, until
// either side closes. Tests and local runs speak the framed protocol through it.
using System.IO.Pipes;

using var pipe = new NamedPipeClientStream(".", args.Length > 0 ? args[0] : "QuasarexGuardian.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(10_000);
await using var stdin = Console.OpenStandardInput();
await using var stdout = Console.OpenStandardOutput();
await Task.WhenAny(stdin.CopyToAsync(pipe), pipe.CopyToAsync(stdout));
