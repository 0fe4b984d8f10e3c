using System.IO.Pipes;

namespace Guardian.Tray;

/// <summary>
/// One tray per user: a named pipe, because under Mono a named Mutex and file locks are not seen by
/// other processes. A later launch connects and asks the first to show its window.
/// </summary>
internal sealed class DesktopInstance
{
    private static readonly string PipeName = "AIGuardian.Tray." + Environment.UserName;

    private DesktopInstance() { }

    internal static DesktopInstance? TryAcquire()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(500);
            client.WriteByte(1);
            return null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return new DesktopInstance(); }
    }

    internal void Listen(Action showRequested, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync(cancellationToken);
            if (server.ReadByte() == 1) showRequested();
        }
    }, cancellationToken);
}
