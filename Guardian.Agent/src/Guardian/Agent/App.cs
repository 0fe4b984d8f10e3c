/*
 * A single-instance WinUI tray agent that keeps a hidden window only for its dispatcher queue,
 * shows a tray icon that opens or launches the desktop dashboard, and starts two background tasks
 * on a shared cancellation token. The agent loop connects to the service over IPC, then polls it
 * every 10 seconds for status and pending alerts, reconnecting whenever a call fails. Each alert
 * is routed either to a pause-notice banner, for a confirmed intervention, or to a warning window.
 * Window creation and the related fields are updated on the hidden window's queue, and
 * dismissed-incident sets keep closed windows from reopening for the same incident.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Guardian.Core.Diagnostics;
using Microsoft.UI.Dispatching;
using H.NotifyIcon;
using Guardian.Agent.Ipc;
using Guardian.Core.Presentation;

namespace Guardian.Agent;

public sealed partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the named mutex to the current logon session, so one agent can run
    /// per signed-in session.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\QuasarexGuardian.Agent";
    /// <summary>
    /// Static so the owned mutex stays referenced while the process runs; a later launch in the
    /// same session then sees createdNew as false.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private Window? _hiddenWindow;
    private TaskbarIcon? _tray;
    private GuardianIpcClient? _ipc;
    private CancellationTokenSource? _cts;
    private Window? _warning;
    /// <summary>
    /// Incident shown by _warning; the pair is compared so repeated polls for the same incident
    /// don't open a second window.
    /// </summary>
    private Guid? _activeWarningIncidentId;
    private Window? _pauseNotice;
    private Guid? _pauseNoticeIncidentId;
    /// <summary>
    /// Set only after a status snapshot lists the notice's incident as held; until then a snapshot
    /// without it cannot close the notice.
    /// </summary>
    private bool _pauseNoticeSeenLive;
    /// <summary>
    /// Incidents whose warning window was closed; nothing in this class removes entries, so later
    /// polls never reopen a warning for them.
    /// </summary>
    private readonly HashSet<Guid> _dismissedAlerts = [];
    /// <summary>
    /// Incidents whose pause notice closed or was replaced by another incident's notice.
    /// </summary>
    private readonly HashSet<Guid> _dismissedPauseNotices = [];

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            GuardianDiag.Error(e.Exception, "Guardian.Agent UnhandledException");
            // Marking the exception handled keeps the tray process running after it is logged.
            e.Handled = true;
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A second instance exits before any window, IPC client or loop is created.
        if (!TryTakeSingleInstance())
        {
            Exit();
            return;
        }

        _cts = new CancellationTokenSource();
        _ipc = new GuardianIpcClient();

        // This window is never shown; it exists so its DispatcherQueue can run window work. It is
        // activated and then hidden, and kept out of the window switchers.
        _hiddenWindow = new MainWindow();
        _hiddenWindow.AppWindow.IsShownInSwitchers = false;
        _hiddenWindow.Activate();
        _hiddenWindow.AppWindow.Hide();

        InitializeTray();
        // Both tasks are discarded, so nothing here observes their exceptions; cancelling _cts
        // stops both.
        _ = RunAgentLoopAsync(_cts.Token);
        _ = RunBrowserGuardAsync(_cts.Token);
    }

    private async Task RunBrowserGuardAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The browser guard starts 3 seconds after launch; cancellation during that wait
            // returns before the loop is created.
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var loop = new BrowserGuard.BrowserGuardLoop(_ipc!);
        try
        {
            await loop.RunAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "BrowserGuardLoop.RunAsync terminated");
            // Rethrowing faults the discarded task after logging; the finally block disposes the
            // loop on success, cancellation or failure.
            throw;
        }
        finally
        {
            await loop.DisposeAsync();
        }
    }

    private static bool TryTakeSingleInstance()
    {
        try
        {
            bool createdNew;
            // With initiallyOwned true, this process owns the mutex only when createdNew is true;
            // otherwise the extra handle is disposed. Any exception is also treated as not
            // acquired, so the agent exits.
            Mutex mutex = new(true, SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return false;
            }

            _singleInstanceMutex = mutex;
            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Agent single-instance mutex failed");
            return false;
        }
    }

    private void InitializeTray()
    {
        _tray = new TaskbarIcon
        {
            ToolTipText = "Guardian: protecting this PC",
            ContextMenuMode = ContextMenuMode.ActiveWindow
        };

        TrySetTrayIcon(_tray);

        // Wider WinUI flyout.
        MenuFlyout menu = new();
        Style menuStyle = new(typeof(MenuFlyoutPresenter));
        // The minimum width is applied both through the presenter style and on the item itself.
        menuStyle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 220d));
        menu.MenuFlyoutPresenterStyle = menuStyle;

        var openItem = new MenuFlyoutItem { Text = "Open Guardian" };
        openItem.MinWidth = 220d;
        openItem.Click += (_, _) => LaunchDesktop();
        menu.Items.Add(openItem);

        _tray.ContextFlyout = menu;

        // Left click opens the dashboard without waiting to tell it apart from a double click;
        // both gestures share one command.
        _tray.NoLeftClickDelay = true;
        var command = new SimpleCommand(LaunchDesktop);
        _tray.LeftClickCommand = command;
        _tray.DoubleClickCommand = command;
        // The icon is built in code rather than placed in a XAML tree, so it is created explicitly
        // here.
        _tray.ForceCreate(true);
    }

    private static void TrySetTrayIcon(TaskbarIcon tray)
    {
        string baseDir = AppContext.BaseDirectory;
        // A missing icon file leaves the library's default icon in place.
        string iconPath = Path.GetFullPath(Path.Combine(baseDir, "Assets", "AppIcon.ico"));
        if (!File.Exists(iconPath))
            return;

        try
        {
            tray.IconSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("file:///" + iconPath.Replace('\\', '/')));
        }
        catch
        {
            // Leave H.NotifyIcon's default icon as fallback.
        }
    }

    private static void LaunchDesktop()
    {
        try
        {
            // When a Guardian.Desktop process exists, its named show event is signalled instead of
            // starting a second copy. If the event cannot be opened, the code falls through and
            // starts the executable anyway.
            if (System.Diagnostics.Process.GetProcessesByName("Guardian.Desktop").Length > 0)
            {
                try
                {
                    using var showEvt = EventWaitHandle.OpenExisting(@"Local\QuasarexGuardian.Desktop.Show");
                    showEvt.Set();
                    return;
                }
                catch (Exception showEx)
                {
                    GuardianDiag.Warning(showEx, "Desktop show-event was unavailable; launching a new process");
                    // Fall through to launching a new process so the dashboard still opens.
                }
            }

            // The desktop executable is expected in the same directory as the agent; if it is
            // absent, only a warning is logged.
            string desktopPath = Path.Combine(AppContext.BaseDirectory, "Guardian.Desktop.exe");
            if (File.Exists(desktopPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = desktopPath,
                    UseShellExecute = true,
                    WorkingDirectory = AppContext.BaseDirectory
                });
                return;
            }

            GuardianDiag.Warning("Guardian.Desktop.exe was not found next to the Agent");
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "Could not launch Guardian Desktop from the tray");
        }
    }

    /// <summary>
    /// The outer loop handshakes with HelloAsync and shows any pending alerts; the inner loop then
    /// polls every 10 seconds. A failed poll breaks back to HelloAsync at once, with no delay. A
    /// failed handshake sets the reconnecting tooltip and retries after 5 seconds, so with the
    /// service down the agent calls HelloAsync about every 5 seconds.
    /// </summary>
    private async Task RunAgentLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var status = await _ipc!.HelloAsync(cancellationToken);
                UpdateTrayTooltip(status);

                var pending = await _ipc.FetchPendingAlertsAsync(cancellationToken);
                foreach (var alert in pending)
                    ShowWarning(alert);

                // Covers a High or Critical incident that is reported in status but has no pending
                // alert.
                MaybeShowStickyFromStatus(status);
                NoteHeldSessions(status);

                while (!cancellationToken.IsCancellationRequested)
                {
                    // This delay sits outside the inner try, so cancellation here reaches the
                    // outer OperationCanceledException handler and ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                    try
                    {
                        await _ipc.HeartbeatAsync(cancellationToken);
                        var liveStatus = await _ipc.GetStatusAsync(cancellationToken);
                        UpdateTrayTooltip(liveStatus);
                        var live = await _ipc.FetchPendingAlertsAsync(cancellationToken);
                        foreach (var alert in live)
                            ShowWarning(alert);
                        MaybeShowStickyFromStatus(liveStatus);
                        NoteHeldSessions(liveStatus);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation during a poll lands in this handler; logging is skipped,
                        // and the outer while condition then stops the loop.
                        if (!cancellationToken.IsCancellationRequested)
                            GuardianDiag.Warning(ex, "Agent heartbeat failed; reconnecting to the service");
                        break; // reconnect with HelloAsync.
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                    GuardianDiag.Warning(ex, "Agent could not reach the service; retrying");
                UpdateTrayTooltip(null, disconnected: true);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Builds a synthetic alert only when status has an active incident at High or Critical risk
    /// that is not already shown, not dismissed and not marked succeeded.
    /// </summary>
    private void MaybeShowStickyFromStatus(Guardian.Core.Ipc.StatusSnapshotPayload? status)
    {
        if (status?.ActiveIncidentId is not { } incidentId)
            return;
        if (!string.Equals(status.CurrentRisk, "Critical", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(status.CurrentRisk, "High", StringComparison.OrdinalIgnoreCase))
            return;
        if (_activeWarningIncidentId == incidentId && _warning != null)
            return;
        if (_dismissedAlerts.Contains(incidentId))
            return;
        if (string.Equals(status.LastInterventionOutcome, "Succeeded", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status.ActiveIncidentStatus, "InterventionSucceeded", StringComparison.OrdinalIgnoreCase))
            return;

        // Missing incident status or outcome fall back on ProtectionDisplay. With
        // InterventionFailed they become InterventionFailed and Failed; otherwise AwaitingRecovery
        // and Succeeded, which makes succeeded true.
        var stickyStatus = status.ActiveIncidentStatus
            ?? (string.Equals(status.ProtectionDisplay, "InterventionFailed", StringComparison.OrdinalIgnoreCase)
                ? "InterventionFailed"
                : "AwaitingRecovery");
        var stickyOutcome = status.LastInterventionOutcome
            ?? (string.Equals(status.ProtectionDisplay, "InterventionFailed", StringComparison.OrdinalIgnoreCase)
                ? "Failed"
                : "Succeeded");
        var succeeded = string.Equals(stickyOutcome, "Succeeded", StringComparison.OrdinalIgnoreCase);
        var alert = new Guardian.Core.Ipc.RiskAlertPayload(
            incidentId,
            status.CurrentRisk,
            "sticky_recovery",
            string.IsNullOrWhiteSpace(status.StatusMessage)
                ? "Remote access remains paused. Call your Trusted Guardian."
                : status.StatusMessage,
            null,
            null,
            null,
            succeeded,
            stickyStatus,
            stickyOutcome,
            null,
            null,
            null,
            null);
        ShowWarning(alert);
    }

    /// <summary>
    /// The check order sets precedence: reconnecting, then danger states, then protection off, then
    /// the licence-grace message, then protected. A null status without disconnected reads as
    /// protected.
    /// </summary>
    private void UpdateTrayTooltip(Guardian.Core.Ipc.StatusSnapshotPayload? status, bool disconnected = false)
    {
        if (_tray == null)
            return;

        if (disconnected)
        {
            // Brief while we (re)connect - avoids flashing "Protection is off".
            _tray.ToolTipText = "Guardian: starting...";
            return;
        }

        if (status is not null)
        {
            if (string.Equals(status.CurrentRisk, "Critical", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.CurrentRisk, "High", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.ProtectionDisplay, Guardian.Core.DTOs.ProtectionState.InterventionFailed, StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.ProtectionDisplay, Guardian.Core.DTOs.ProtectionState.InterventionInProgress, StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.ProtectionDisplay, Guardian.Core.DTOs.ProtectionState.AttentionNeeded, StringComparison.OrdinalIgnoreCase))
            {
                // Only an outcome equal to NotAttempted reads as danger detected; any other
                // outcome, including null, reads as remote access paused.
                bool noIntervention = string.Equals(status.LastInterventionOutcome, Guardian.Core.Interventions.InterventionOutcomeCodec.NotAttempted, StringComparison.OrdinalIgnoreCase);
                _tray.ToolTipText = noIntervention ? "Guardian: danger detected" : "Guardian: remote access paused";
                return;
            }
        }

        // Only an explicit false counts as off, and licence grace is excluded so that its lease
        // message can be shown instead.
        if (status is not null
            && status.ProtectionEnabled == false
            && !string.Equals(status.ProtectionDisplay, Guardian.Core.DTOs.ProtectionState.LicenseGrace, StringComparison.OrdinalIgnoreCase))
        {
            _tray.ToolTipText = "Guardian: Protection is off";
            return;
        }

        if (status is not null
            && string.Equals(status.ProtectionDisplay, Guardian.Core.DTOs.ProtectionState.LicenseGrace, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(status.LeaseMessage))
        {
            // The lease message is trimmed and appended to the Guardian prefix.
            _tray.ToolTipText = "Guardian: " + status.LeaseMessage.Trim();
            return;
        }

        _tray.ToolTipText = "Guardian: You're protected";
    }

    /// <summary>
    /// Each poll moves the banner to follow the taskbar, and closes the notice once the service
    /// stops listing its incident as held. The close happens only after the incident was listed at
    /// least once. The live flag is computed here, and the queued work checks again that the notice
    /// still belongs to the same incident.
    /// </summary>
    private void NoteHeldSessions(Guardian.Core.Ipc.StatusSnapshotPayload? status)
    {
        if (_pauseNoticeIncidentId is not { } id)
            return;

        var live = status?.HeldSessionIncidentIds?.Contains(id) ?? false;
        _hiddenWindow?.DispatcherQueue.TryEnqueue(() =>
        {
            // The notice may have been replaced or closed between queueing and running.
            if (_pauseNoticeIncidentId != id || _pauseNotice == null)
                return;
            if (_pauseNotice is SessionPauseNoticeWindow banner)
                banner.FollowTaskbar();
            if (live)
            {
                _pauseNoticeSeenLive = true;
                return;
            }
            if (_pauseNoticeSeenLive)
                _pauseNotice.Close();
        });
    }

    /// <summary>
    /// Only one pause notice exists at a time; a notice for a new incident replaces the current one
    /// and marks the old incident dismissed.
    /// </summary>
    private void ShowPauseNotice(Guardian.Core.Ipc.RiskAlertPayload alert)
    {
        _hiddenWindow?.DispatcherQueue.TryEnqueue(() =>
        {
            if (_dismissedPauseNotices.Contains(alert.IncidentId))
                return;
            if (_pauseNotice != null && _pauseNoticeIncidentId == alert.IncidentId)
                return;

            var previous = _pauseNotice;
            if (_pauseNoticeIncidentId is { } previousId)
                _dismissedPauseNotices.Add(previousId);
            // The fields are cleared before the previous notice is closed, so its Closed handler
            // sees a different incident and changes nothing.
            _pauseNotice = null;
            _pauseNoticeIncidentId = null;
            previous?.Close();

            var notice = new SessionPauseNoticeWindow(alert);
            _pauseNotice = notice;
            _pauseNoticeIncidentId = alert.IncidentId;
            _pauseNoticeSeenLive = false;

            // Whether it is closed by the user or by NoteHeldSessions, the notice's incident is
            // marked dismissed so later alerts do not reopen it.
            notice.Closed += (_, _) =>
            {
                if (_pauseNoticeIncidentId != alert.IncidentId)
                    return;
                _dismissedPauseNotices.Add(alert.IncidentId);
                _pauseNoticeIncidentId = null;
                _pauseNotice = null;
                _pauseNoticeSeenLive = false;
            };
        });
    }

    /// <summary>
    /// A pause-type reason with any sign of a succeeded intervention goes to a pause notice.
    /// Everything else becomes a warning window on the dispatcher, one at a time, after the
    /// dismissal and duplicate checks.
    /// </summary>
    private void ShowWarning(Guardian.Core.Ipc.RiskAlertPayload alert)
    {
        var reason = alert.ReasonCode;
        var outcome = alert.LastInterventionOutcome;

        // Confirmed interventions (service flag, incident status, or persisted outcome).
        if (Guardian.Core.Presentation.PauseNoticeCopy.KindFor(reason) != Guardian.Core.Presentation.PauseNoticeKind.None
            && (alert.InterventionSucceeded
                || string.Equals(alert.IncidentStatus, "InterventionSucceeded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(outcome, "Succeeded", StringComparison.OrdinalIgnoreCase)))
        {
            ShowPauseNotice(alert);
            return;
        }

        _hiddenWindow?.DispatcherQueue.TryEnqueue(() =>
        {
            if (_dismissedAlerts.Contains(alert.IncidentId))
                return;

            if (_warning != null && _activeWarningIncidentId == alert.IncidentId)
                return;

            _warning?.Close();

            var isConnectionApproval = string.Equals(alert.ReasonCode, "CONNECTION_APPROVAL_PENDING", StringComparison.OrdinalIgnoreCase)
                || string.Equals(alert.ReasonCode, "PROTECTION_PAUSED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(alert.ReasonCode, "protection_paused", StringComparison.OrdinalIgnoreCase);
            var warningMode = Guardian.Core.Presentation.InterventionWarningCopy.ResolveMode(
                alert.LastInterventionOutcome,
                alert.InterventionSucceeded,
                alert.IncidentStatus);
            var isCriticalOrHigh = string.Equals(alert.RiskLevel, "Critical", StringComparison.OrdinalIgnoreCase)
                || string.Equals(alert.RiskLevel, "High", StringComparison.OrdinalIgnoreCase);
            var showIntervention = warningMode == Guardian.Core.Presentation.InterventionWarningMode.Succeeded
                || isCriticalOrHigh;
            // For example, a Medium alert whose mode is not Succeeded and whose reason is not an
            // approval shows nothing and is not marked dismissed, so a later High alert for the
            // same incident can still open a window.
            if (!isConnectionApproval && !showIntervention)
                return;
            // A pending connection approval without a client address is dropped, also without
            // being marked dismissed.
            if (isConnectionApproval
                && string.Equals(alert.ReasonCode, "CONNECTION_APPROVAL_PENDING", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(alert.ClientAddress))
            {
                return;
            }

            // Approval and pause reasons get the connection window; the rest get the emergency
            // window. Both receive the shared IPC client.
            _warning = isConnectionApproval
                ? new ConnectionWaitingWindow(alert, _ipc!)
                : new EmergencyWarningWindow(alert, _ipc!);
            _activeWarningIncidentId = alert.IncidentId;
            // The incident is marked dismissed only if this window is still the active one when it
            // closes.
            _warning.Closed += (_, _) =>
            {
                if (_activeWarningIncidentId == alert.IncidentId)
                {
                    _dismissedAlerts.Add(alert.IncidentId);
                    _activeWarningIncidentId = null;
                    _warning = null;
                }
            };
            _warning.Activate();
        });
    }

    /// <summary>
    /// An always-enabled command for the tray clicks; CanExecuteChanged has empty accessors because
    /// availability never changes.
    /// </summary>
    private sealed class SimpleCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;

        public SimpleCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute();

        public event EventHandler? CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
