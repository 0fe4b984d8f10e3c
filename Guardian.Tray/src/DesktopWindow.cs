using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Guardian.Tray;

/// <summary>
/// The app window: loading, problem (with retry) and connected states. An embedded browser cannot
/// run under Mono, so once connected it offers a link that opens the console in the system browser.
/// </summary>
internal sealed class DesktopWindow : Form
{
    private readonly int _port;
    private readonly Label _message = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(16) };
    private readonly Button _retry = new() { Text = "다시 시도", AutoSize = true, Visible = false };
    private readonly LinkLabel _open = new() { Text = "AI Guardian 콘솔 열기", AutoSize = true, Visible = false };
    private Uri? _launchUri;

    public event EventHandler? RetryRequested;
    public event EventHandler? HiddenToTray;

    public DesktopWindow(int port, Icon icon)
    {
        _port = port;
        Icon = icon;
        Text = "AI Guardian";
        ClientSize = new Size(560, 260);
        StartPosition = FormStartPosition.CenterScreen;
        _retry.Click += (_, _) => RetryRequested?.Invoke(this, EventArgs.Empty);
        _open.LinkClicked += (_, _) => OpenConsole();
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12) };
        actions.Controls.AddRange(new Control[] { _retry, _open });
        Controls.Add(_message);
        Controls.Add(actions);
    }

    public void ShowApplication()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public void ShowLoading(string message) => SetState(message, retry: false, open: false);

    public void ShowProblem(string message, bool fatal) => SetState(message, retry: !fatal, open: false);

    public Task LoadServiceAsync(Uri launchUri)
    {
        // Only the API's launch URL on this port is offered; nothing opens until the user clicks.
        if (!DesktopUriPolicy.TryParseLaunchUri(launchUri.AbsoluteUri, _port, out var uri))
            ShowProblem("보호 서비스 주소가 올바르지 않습니다. 다시 시도하세요.", fatal: false);
        else
        {
            _launchUri = uri;
            SetState("이 PC의 보호 서비스에 연결되었습니다. 아래 링크로 AI Guardian 콘솔을 여세요.", retry: false, open: true);
        }
        return Task.CompletedTask;
    }

    private void OpenConsole()
    {
        if (_launchUri is null) return;
        // Mono hands no URL to the shell off Windows, so the system browser is asked through xdg-open.
        var start = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(_launchUri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", _launchUri.AbsoluteUri) { UseShellExecute = false };
        try { Process.Start(start)?.Dispose(); }
        catch (Win32Exception) { ShowProblem("보호 서비스 주소가 올바르지 않습니다. 다시 시도하세요.", fatal: false); }
    }

    private void SetState(string message, bool retry, bool open)
    {
        _message.Text = message;
        _retry.Visible = retry;
        _open.Visible = open;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close keeps the app in the tray; exit goes through the tray menu.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke(this, EventArgs.Empty);
        }
        base.OnFormClosing(e);
    }
}
