using Guardian.Core.Ipc;
using Guardian.Core.Presentation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace Guardian.Agent;

/// <summary>
/// Bottom-right notice that Guardian paused a remote connection. It shows itself without taking
/// focus, stays on top, and closes by its ✕ or when App sees the paused session end.
/// </summary>
public sealed partial class SessionPauseNoticeWindow : Window
{
    public SessionPauseNoticeWindow(RiskAlertPayload alert)
    {
        InitializeComponent();
        // App opens this notice only for reasons PauseNoticeCopy words, so the summary is a fallback.
        var copy = PauseNoticeCopy.For(alert.ReasonCode, alert.GuardianContactDisplayName, alert.GuardianContactPhone);
        Title = PauseNoticeCopy.Headline;
        HeadlineText.Text = copy?.Headline ?? PauseNoticeCopy.Headline;
        BodyText.Text = copy?.Body ?? alert.HumanSummary;

        ExtendsContentIntoTitleBar = true;
        AppWindow.IsShownInSwitchers = false;
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.SetBorderAndTitleBar(true, false);
            presenter.IsMaximizable = false;
            presenter.IsMinimizable = false;
            presenter.IsResizable = false;
            presenter.IsAlwaysOnTop = true;
        }

        FollowTaskbar();
        AppWindow.Show(false);
    }

    /// <summary>Places the notice in the bottom-right of its display's work area, for its DPI.</summary>
    public void FollowTaskbar()
    {
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var (x, y, width, height) = PauseNoticeCopy.Place(
            work.X, work.Y, work.Width, work.Height, (int)GetDpiForWindow(WindowNative.GetWindowHandle(this)));
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, width, height));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
