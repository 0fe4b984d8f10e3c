/*
 * Shows a borderless, always-on-top card, centered on the primary work area, while a remote
 * connection is held; the only choice it offers is to refuse. The constructor fills the copy from
 * the alert, then sizes and places the window, and it may switch straight to a paused state. A
 * timer spins the hourglass while the hold lasts. Refusing sends the request id and client address
 * over IPC when a client was given, then swaps the card into its refused state.
 */
using System;
using Guardian.Agent.Ipc;
using Guardian.Core.Ipc;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Guardian.Agent;

/// <summary>
/// Hold window shown while a remote connection waits for the Trusted Guardian's approval.
/// The person may refuse; they cannot approve.
/// </summary>
public sealed partial class ConnectionWaitingWindow : Window
{
    /// <summary>
    /// Sent together with HtCaption so that Windows treats a press on the custom drag area as a
    /// press on the caption and runs its own move loop.
    /// </summary>
    private const int WmNclButtonDown = 0xA1;
    private static readonly nint HtCaption = (nint)2;
    private readonly RiskAlertPayload _alert;
    private readonly GuardianIpcClient? _ipc;
    /// <summary>
    /// Ticks roughly every 32 ms and keeps ticking until the window closes; each tick turns the
    /// hourglass only while _holding is true.
    /// </summary>
    private readonly DispatcherTimer _motion = new() { Interval = TimeSpan.FromMilliseconds(32) };
    /// <summary>
    /// The paused and refused states clear this flag, which freezes the hourglass where it stands.
    /// </summary>
    private bool _holding = true;
    /// <summary>
    /// Set on the first refusal and never reset, so repeated clicks send at most one IPC refusal.
    /// </summary>
    private bool _refusing;

    public ConnectionWaitingWindow(RiskAlertPayload alert, GuardianIpcClient? ipc = null)
    {
        _alert = alert;
        _ipc = ipc;
        InitializeComponent();

        // Only the first space-separated word of the trimmed contact name is shown; a blank name
        // falls back to a generic phrase.
        var approver = string.IsNullOrWhiteSpace(alert.GuardianContactDisplayName)
            ? "your Trusted Guardian"
            : alert.GuardianContactDisplayName.Trim().Split(' ', 2)[0];
        ApproverRun.Text = approver;

        var client = string.IsNullOrWhiteSpace(alert.ClientAddress) ? "an unknown address" : alert.ClientAddress.Trim();
        var tool = string.IsNullOrWhiteSpace(alert.RemoteToolId)
            ? "a remote-support tool"
            : Guardian.Core.Models.RemoteToolApiNames.For(alert.RemoteToolId);
        HeldText.Text = $"Someone at {client} wants to connect using {tool}.";

        Title = "Connection waiting";
        ConfigureFrame();
        Place();

        // A paused-protection alert replaces the waiting copy before the window appears, so the
        // refuse button is never offered in that case.
        if (string.Equals(alert.ReasonCode, "PROTECTION_PAUSED", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(alert.ReasonCode, "protection_paused", StringComparison.OrdinalIgnoreCase))
        {
            ShowProtectionPaused(alert.HumanSummary);
        }

        _motion.Tick += (_, _) =>
        {
            if (!_holding) return;
            // The two parts turn in opposite directions at +3.2 and −2.1 degrees per tick. C#'s %
            // keeps the sign, so the ring angle stays between −360 and 0 rather than wrapping to
            // positive values.
            HourglassSpin.Angle = (HourglassSpin.Angle + 3.2) % 360;
            HourglassRingSpin.Angle = (HourglassRingSpin.Angle - 2.1) % 360;
        };
        _motion.Start();
        Closed += (_, _) => _motion.Stop();
        // Every activation raises the window to the top of the z-order again, on top of the
        // always-on-top presenter flag.
        Activated += (_, _) => AppWindow.MoveInZOrderAtTop();
    }

    private void ShowProtectionPaused(string? message)
    {
        _holding = false;
        HeadlinePrefix.Text = "Protection has ";
        HeadlineAccent.Text = "paused";
        HeadlineAccent.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xB0, 0x2E));
        HeadlineSuffix.Text = "";
        HeadlineSuffix.Visibility = Visibility.Collapsed;
        WaitingLine.Visibility = Visibility.Collapsed;
        WaitMark.Visibility = Visibility.Collapsed;
        RefuseHint.Visibility = Visibility.Collapsed;
        DecisionButtons.Visibility = Visibility.Collapsed;
        HeldDetail.Visibility = Visibility.Collapsed;
        HeldText.Text = string.IsNullOrWhiteSpace(message)
            ? "Protection on this PC has paused. The connection was refused."
            : message.Trim();
        StageLabel.Text = "PAUSED";
        StageLabel.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xB0, 0x2E));
        Title = "Protection paused";
    }

    private void ConfigureFrame()
    {
        ExtendsContentIntoTitleBar = true;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsResizable = false;
            presenter.IsAlwaysOnTop = true;
        }

        // Any failure to set the drag region is ignored so that the window still opens.
        try { SetTitleBar(DragRegion); } catch { }
    }

    private void Place()
    {
        var display = DisplayArea.Primary;
        // With no primary display, the window keeps its default size and position.
        if (display is null) return;
        var hwnd = WindowNative.GetWindowHandle(this);
        var dpi = GetDpiForWindow(hwnd);
        // Design sizes are in 96-DPI units and are scaled up from there; a DPI below 96, including
        // 0 from a failed call, uses scale 1. Example: at 144 DPI the scale is 1.5, which gives a
        // 42 margin and a 780×690 card; on a 1920×1040 work area at the origin the card lands at
        // left 570, top 175.
        var scale = dpi >= 96 ? dpi / 96.0 : 1;
        var work = display.WorkArea;
        var margin = (int)Math.Round(28 * scale);
        var width = (int)Math.Round(520 * scale);
        var targetHeight = (int)Math.Round(460 * scale);
        // The card shrinks to fit inside the work area minus a margin on each side, but never
        // below 1 pixel.
        var cardWidth = Math.Min(width, Math.Max(1, work.Width - margin * 2));
        var cardHeight = Math.Min(targetHeight, Math.Max(1, work.Height - margin * 2));
        var left = work.X + Math.Max(0, (work.Width - cardWidth) / 2);
        var top = work.Y + Math.Max(0, (work.Height - cardHeight) / 2);
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(left, top, cardWidth, cardHeight));
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Stretches the stage to at least the scroller's visible height so short content fills it;
        // zero-height layout passes are ignored.
        if (e.NewSize.Height > 0) Stage.MinHeight = e.NewSize.Height;
    }

    private async void Refuse_Click(object sender, RoutedEventArgs e)
    {
        if (_refusing) return;
        _refusing = true;
        try
        {
            // Without an IPC client, the refusal is only shown in this window.
            if (_ipc is not null)
                await _ipc.RefuseConnectionAsync(_alert.RequestId, _alert.ClientAddress);
        }
        catch { /* still show the calm refused copy */ }
        // Reached whether or not the IPC call succeeded, so the person always sees the refused
        // state.
        _holding = false;
        HeadlineAccent.Text = "refused";
        HeadlineAccent.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x5D, 0x67));
        WaitingLine.Visibility = Visibility.Collapsed;
        WaitMark.Visibility = Visibility.Collapsed;
        RefuseHint.Visibility = Visibility.Collapsed;
        DecisionButtons.Visibility = Visibility.Collapsed;
        HeldDetail.Visibility = Visibility.Collapsed;
        HeldText.Text = "The connection stays closed.";
        StageLabel.Text = "REFUSED";
        StageLabel.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x5D, 0x67));
        Title = "Connection refused";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Drag_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only a left-button press starts a move.
        if (!e.GetCurrentPoint(DragRegion).Properties.IsLeftButtonPressed) return;
        var hwnd = WindowNative.GetWindowHandle(this);
        // Capture is released so the system move loop started by the caption message can take over
        // the mouse.
        ReleaseCapture();
        SendMessage(hwnd, WmNclButtonDown, HtCaption, 0);
    }
}
