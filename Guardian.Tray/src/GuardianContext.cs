/*
 * Runs the tray application. It owns a tray icon, a desktop window and possibly an API child
 * process it launched, and keeps them connected to the local service on Program.Port. StartAsync
 * runs on the first idle event: it probes health, launches the API if needed, verifies the child's
 * identity, waits for health and then loads the launch URI into the window. A 5-second timer
 * drives CheckAsync, which updates the tray text and asks ServiceRecoveryPolicy whether to restart
 * an exited child. It also reloads the page when the launch URI changes. The _starting, _checking
 * and _stopping flags keep these async handlers from overlapping and halt work once ExitThreadCore
 * runs.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Guardian.Infrastructure;

namespace Guardian.Tray;

internal sealed class GuardianContext : ApplicationContext
{
    /// <summary>
    /// Frees the native handle from Bitmap.GetHicon in MakeIcon once a managed copy of the icon
    /// exists.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr handle);
    private readonly NotifyIcon _tray;
    private readonly DesktopWindow _window;
    private readonly DesktopInstance _instance;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _shutdown;
    /// <summary>
    /// _child is the process this tray launched. _childIdentity is set only after the child's id,
    /// start time and image path were confirmed to be the API executable, and it gates both
    /// auto-restart and the kill on exit.
    /// </summary>
    private Process? _child;
    private ServiceProcessIdentity? _childIdentity;
    private readonly ServiceRecoveryPolicy _recovery;
    /// <summary>
    /// Plain bools work as guards because the handlers are started from UI events, and their awaits
    /// resume on the WinForms synchronization context.
    /// </summary>
    private bool _starting, _checking, _stopping, _connected;
    /// <summary>
    /// Absolute URI last loaded into the window; CheckAsync compares it with the stored one to
    /// decide whether to reload.
    /// </summary>
    private string? _loadedLaunchUri;

    public GuardianContext(bool background, DesktopInstance instance)
    {
        _timer = new System.Windows.Forms.Timer { Interval = 5000 };
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(2) };
        _shutdown = new CancellationTokenSource();
        _recovery = new ServiceRecoveryPolicy();
        _instance = instance;
        _window = new DesktopWindow(Program.Port, MakeIcon());
        // Reading Handle creates the window handle now, so the BeginInvoke from the instance
        // listener works before the window is ever shown.
        _ = _window.Handle;
        // A user retry clears the attempt count before starting, so automatic recovery gets its
        // three tries back.
        _window.RetryRequested += async (_, _) => { _recovery.ResetByUser(); await StartAsync(); };
        _window.HiddenToTray += (_, _) => Show("창을 닫아도 보호 서비스는 계속 실행됩니다. 완전히 종료하려면 트레이 메뉴에서 종료를 선택하세요.");

        var menu = new ContextMenuStrip();
        menu.Items.Add("AI Guardian 열기", null, (_, _) => _window.ShowApplication());
        menu.Items.Add("상태 확인", null, async (_, _) => await CheckAsync(true));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => ExitThread());
        _tray = new NotifyIcon { Icon = _window.Icon, Text = "AI Guardian · 시작 중", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => _window.ShowApplication();
        // When another launch signals this instance, showing the window is marshalled to the UI
        // thread with BeginInvoke. It is skipped once stopping or after the window is disposed.
        _instance.Listen(() =>
        {
            if (!_stopping && !_window.IsDisposed) _window.BeginInvoke(new Action(_window.ShowApplication));
        }, _shutdown.Token);
        _timer.Tick += async (_, _) => await CheckAsync(false);
        _timer.Start();
        // The window stays hidden only for a background start whose stored setup flag is already
        // "true".
        if (!background || !SetupComplete()) _window.ShowApplication();
        // Starting is deferred until the message loop is running; OnFirstIdle unsubscribes itself,
        // so StartAsync runs once from here.
        Application.Idle += OnFirstIdle;
    }
    private async void OnFirstIdle(object? sender, EventArgs e) { Application.Idle -= OnFirstIdle; await StartAsync(); }

    private static bool SetupComplete()
    {
        // Any failure to open or read the read-only store counts as setup not complete.
        try { using var store = new GuardianStore(Program.DataDirectory, readOnly: true); return store.GetValue("setup.completed") == "true"; }
        catch { return false; }
    }

    private static Uri? ReadLaunchUri()
    {
        // Null when the store can't be read or when DesktopUriPolicy rejects the stored URL for
        // this port.
        try { using var store = new GuardianStore(Program.DataDirectory, readOnly: true); return DesktopUriPolicy.TryParseLaunchUri(store.GetValue("service:launch-url"), Program.Port, out var uri) ? uri : null; }
        catch { return null; }
    }

    private async Task StartAsync()
    {
        // A call made while a start is in progress, or after shutdown began, returns at once.
        if (_starting || _stopping) return;
        _starting = true;
        _window.ShowLoading("이 PC의 보호 서비스를 연결하고 있습니다.");
        try
        {
            // The API is launched only when nothing healthy answers; a healthy service started
            // elsewhere is used as it is.
            if (!await IsHealthy() && !_stopping)
            {
                // A child still running from an earlier attempt is waited on again rather than
                // launched a second time.
                if (_child is null || _child.HasExited)
                {
                    var api = LocateApi();
                    _child?.Dispose();
                    // Cleared so the new child is not trusted until it is verified below.
                    _childIdentity = null;
                    var info = new ProcessStartInfo(api) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(api)! };
                    // The API uses the tray's data folder, so both read and write one guardian.db.
                    info.Environment["GUARDIAN_DATA_DIR"] = Program.DataDirectory;
                    _child = Process.Start(info) ?? throw new InvalidOperationException();
                    // Under Mono, Start returns before the child has exec'd its image and MainModule is
                    // cached, so the image is read again (up to 2 s) until it is the API's.
                    for (var wait = 0; wait < 40 && !_child.HasExited && !string.Equals(_child.MainModule?.FileName, api, StringComparison.OrdinalIgnoreCase); wait++) { await Task.Delay(50, _shutdown.Token); _child.Refresh(); }
                    // The identity is recorded only if the child is still alive and its image path
                    // equals the located API path. Otherwise it stays null, and this child is then
                    // neither auto-restarted nor killed on exit.
                    if (!_child.HasExited && _child.MainModule?.FileName is { } started &&
                        new ServiceProcessIdentity(_child.Id, new DateTimeOffset(_child.StartTime.ToUniversalTime()), started) is { } identity &&
                        identity.MatchesExpectedPath(api))
                        _childIdentity = identity;
                }
                // Waits up to 60 × 500 ms = 30 s for health, stopping early if the child exits.
                // _child is non-null here, since it was either reused or just started.
                for (var attempt = 0; attempt < 60 && !_stopping; attempt++)
                {
                    if (await IsHealthy() || _child.HasExited) break;
                    await Task.Delay(500, _shutdown.Token);
                }
            }
            if (_stopping) return;
            // Checked again because the wait above may have ended by child exit or timeout instead
            // of by health.
            var available = await IsHealthy();
            _connected = available;
            // The launch URI is read again for loading; if it can't be read, the same problem
            // screen is shown as for an unhealthy service.
            var uri = available ? ReadLaunchUri() : null;
            if (!available || uri is null)
            {
                _window.ShowProblem("로컬 보호 서비스에 연결할 수 없습니다. 다른 Guardian 서비스의 실행 상태와 포트 사용 여부를 확인한 뒤 다시 시도하세요.", fatal: false);
                _tray.Text = "AI Guardian · 연결 확인 필요";
                return;
            }
            _tray.Text = "AI Guardian · 실행 중";
            // Clears any pending restart deadline but keeps the attempt count.
            _recovery.Connected();
            // If the service reports setup as unfinished, the window is brought forward even after
            // a background start.
            if (!await CurrentSetupCompleteAsync(uri) && !_stopping) _window.ShowApplication();
            if (_stopping) return;
            await _window.LoadServiceAsync(uri);
            // Set only after the load succeeds; if the load throws, the old value stays and
            // CheckAsync sees a differing URI and reloads.
            _loadedLaunchUri = uri.AbsoluteUri;
        }
        catch (OperationCanceledException) when (_stopping) { }
        catch (FileNotFoundException) { if (!_stopping) _window.ShowProblem("Guardian.Api.exe를 찾을 수 없습니다. 설치 프로그램으로 앱을 복구하거나 전체 배포 폴더를 사용하세요.", fatal: false); }
        catch { if (!_stopping) _window.ShowProblem("보호 서비스를 시작하지 못했습니다. 앱을 다시 시도하거나 설치 프로그램으로 복구하세요.", fatal: false); }
        finally { _starting = false; }
    }

    /// <summary>
    /// Tries the installed layout first (a backend folder beside the app folder), then a Release
    /// build output path five levels up. If neither file exists it throws FileNotFoundException,
    /// which StartAsync reports with its own message.
    /// </summary>
    private static string LocateApi() => new[]
    {
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "backend", "Guardian.Api.exe")),
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "backend", "Guardian.Api", "bin", "Release", "net8.0", "Guardian.Api.exe")),
    }.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException();

    private async Task<bool> IsHealthy()
    {
        // Network errors, timeouts, cancellation at shutdown and use of a disposed client all
        // count as not healthy rather than throwing.
        try
        {
            var uri = ReadLaunchUri();
            if (uri is null) return false;
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{Program.Port}/api/settings");
            // The token is the URI fragment with its first seven characters dropped (the fragment
            // includes the leading '#'), then unescaped.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Uri.UnescapeDataString(uri.Fragment[7..]));
            using var response = await _http.SendAsync(request, _shutdown.Token);
            // Healthy needs both a success status and a JSON content type, so a 200 HTML page from
            // another program on the port does not count.
            return response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType == "application/json";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or ObjectDisposedException) { return false; }
    }

    /// <summary>
    /// True only when /api/setup returns a JSON object whose "completed" is literally true. A
    /// non-success status, another shape or any listed exception means not complete.
    /// </summary>
    private async Task<bool> CurrentSetupCompleteAsync(Uri uri)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{Program.Port}/api/setup");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Uri.UnescapeDataString(uri.Fragment[7..]));
            using var response = await _http.SendAsync(request, _shutdown.Token);
            if (!response.IsSuccessStatusCode) return false;
            var stream = await response.Content.ReadAsStreamAsync(_shutdown.Token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: _shutdown.Token);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("completed", out var completed) &&
                   completed.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or ObjectDisposedException or JsonException) { return false; }
    }

    private async Task CheckAsync(bool notify)
    {
        // Skipped while a check or start is running, so a timer tick never overlaps StartAsync.
        if (_checking || _starting || _stopping) return;
        _checking = true;
        try
        {
            var healthy = await IsHealthy();
            if (_stopping) return;
            _tray.Text = healthy ? "AI Guardian · 실행 중" : "AI Guardian · 연결 확인 필요";
            if (!healthy)
            {
                // Only an exited child that this tray verified can trigger a restart; a lost
                // service that was started elsewhere is reported but never restarted.
                var childExited = IsOriginalChildExited();
                // The first failing tick only arms a delay, and a later tick past it returns true.
                // For example, the 2 s first delay is in effect acted on at the next 5 s tick.
                if (_recovery.ShouldRestart(childExited, DateTimeOffset.UtcNow))
                {
                    // Attempts was already incremented by ShouldRestart, so the first restart
                    // shows 1/3.
                    _window.ShowLoading($"이 앱이 시작한 보호 서비스를 다시 연결하고 있습니다. 자동 복구 {_recovery.Attempts}/3회");
                    await StartAsync();
                    return;
                }
                if (childExited && _recovery.Exhausted)
                    _window.ShowProblem("보호 서비스 자동 복구를 3회 시도했지만 연결되지 않았습니다. 오류를 확인한 뒤 다시 시도를 누르세요. 실행 중인 다른 서비스는 종료하지 않았습니다.", fatal: false);
                else if (_connected)
                    _window.ShowProblem(childExited
                        ? "이 앱이 시작한 보호 서비스가 종료되었습니다. 제한된 횟수로 자동 복구를 시도합니다."
                        : "보호 서비스 연결이 끊겼습니다. 실행 중인 서비스는 종료하지 않습니다. 상태를 확인한 뒤 다시 시도하세요.",
                        fatal: false);
            }
            else _recovery.Connected();
            // When healthy, the page is reloaded if the previous tick was disconnected or the
            // stored launch URI differs from the one loaded.
            if (healthy && ReadLaunchUri() is { } current &&
                ServiceRecoveryPolicy.RequiresPageRefresh(_connected, _loadedLaunchUri, current.AbsoluteUri))
            {
                _window.ShowLoading("보호 서비스 연결을 갱신하고 있습니다.");
                await _window.LoadServiceAsync(current);
                _loadedLaunchUri = current.AbsoluteUri;
            }
            // Updated after the refresh decision, so RequiresPageRefresh sees the previous tick's
            // state.
            _connected = healthy;
            // notify is true only for the tray menu's status item; timer ticks stay silent.
            if (notify) Show(healthy ? "이 PC의 보호 서비스가 실행 중입니다. 장치와 센서 상태는 앱에서 확인하세요." : "보호 서비스에 연결할 수 없습니다. 앱을 열어 다시 시도하세요.");
        }
        finally { _checking = false; }
    }

    private void Show(string message)
    {
        // No balloon once shutdown began, since the tray icon is disposed then.
        if (_stopping) return;
        _tray.BalloonTipTitle = "AI Guardian";
        _tray.BalloonTipText = message;
        _tray.ShowBalloonTip(3500);
    }

    private bool IsOriginalChildExited()
    {
        try
        {
            // True only for the verified child under the same process id, now exited, whose
            // recorded path still equals the located API. Any listed exception, including a
            // missing API file, yields false, so no restart happens.
            return _child is not null && _childIdentity is not null &&
                   _child.Id == _childIdentity.ProcessId &&
                   _child.HasExited &&
                   _childIdentity.MatchesExpectedPath(LocateApi());
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or FileNotFoundException) { return false; }
    }

    private bool IsOriginalChildRunning()
    {
        try
        {
            // Also compares the start time and image path, so an unrelated process that reuses the
            // id is never treated as this tray's child.
            return _child is not null && _childIdentity is not null && !_child.HasExited &&
                   _childIdentity.Matches(_child.Id, new DateTimeOffset(_child.StartTime.ToUniversalTime()), _child.MainModule?.FileName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return false; }
    }

    protected override void ExitThreadCore()
    {
        // The flag is set and the token cancelled before anything is disposed, so pending awaits
        // end and running handlers return early instead of touching disposed objects.
        _stopping = true;
        _shutdown.Cancel();
        Application.Idle -= OnFirstIdle;
        _timer.Stop();
        _timer.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        _window.Dispose();
        _http.Dispose();
        try
        {
            // The whole process tree is killed only for the verified child; a service this tray
            // didn't start keeps running.
            if (IsOriginalChildRunning()) _child!.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        _child?.Dispose();
        base.ExitThreadCore();
    }
    private static Icon MakeIcon()
    {
        // Prefers the executable's own associated icon, and draws a 32×32 fallback badge only when
        // none can be extracted.
        var appIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        if (appIcon is not null) return appIcon;
        using var bitmap = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(Color.FromArgb(17, 116, 100));
        g.FillPolygon(brush, new[] { new Point(16, 2), new Point(28, 7), new Point(26, 22), new Point(16, 30), new Point(6, 22), new Point(4, 7) });
        using var pen = new Pen(Color.White, 2.5f);
        g.DrawLines(pen, new[] { new Point(10, 15), new Point(14, 19), new Point(22, 11) });
        var hicon = bitmap.GetHicon();
        // Icon.FromHandle doesn't own the handle, so a clone is returned and the GetHicon handle
        // is freed in finally.
        try { return (Icon)Icon.FromHandle(hicon).Clone(); }
        finally { DestroyIcon(hicon); }
    }
}
