using System.Windows.Forms;
using Guardian.Infrastructure;

namespace Guardian.Tray;

internal static class Program
{
    // Same rules as the API's ApiRuntime, so the tray talks to the port and store its child uses.
    internal static int Port { get; } = Environment.GetEnvironmentVariable("GUARDIAN_PORT") is not { } value || string.IsNullOrWhiteSpace(value) ? 5188 :
        int.TryParse(value, out var port) && port >= 1024 && port <= 65535 ? port : throw new InvalidOperationException("GUARDIAN_PORT must be between 1024 and 65535.");
    internal static string DataDirectory { get; } = Path.GetFullPath(Environment.GetEnvironmentVariable("GUARDIAN_DATA_DIR") ?? GuardianStore.DefaultDataDirectory);

    [STAThread]
    private static void Main(string[] args)
    {
        // A second launch only asks the first to show its window.
        if (DesktopInstance.TryAcquire() is not { } instance) return;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var context = new GuardianContext(args.Contains("--background"), instance);
        // Ctrl+C (SIGINT) exits like the tray menu's 종료, so the child the tray started stops too.
        var ui = SynchronizationContext.Current!;
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; ui.Post(_ => context.ExitThread(), null); };
        Application.Run(context);
    }
}
