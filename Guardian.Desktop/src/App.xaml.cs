using Microsoft.UI.Xaml;

namespace Guardian.Desktop;

public sealed partial class App : Application
{
    /// <summary>The agent's tray signals this event to bring a running dashboard forward.</summary>
    private const string ShowEventName = @"Local\QuasarexGuardian.Desktop.Show";
    /// <summary>Held for the process lifetime; while it exists, a second launch only signals it.</summary>
    private static EventWaitHandle? _showEvent;
    private MainWindow? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The show event doubles as the single-instance marker: a second copy signals it and exits.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out bool createdNew);
        if (!createdNew)
        {
            _showEvent.Set();
            Exit();
            return;
        }

        var window = _window = new MainWindow();
        window.Activate();
        new Thread(() =>
        {
            while (_showEvent.WaitOne())
                window.DispatcherQueue.TryEnqueue(window.BringToFront);
        }) { IsBackground = true, Name = "Desktop show event" }.Start();
    }
}
