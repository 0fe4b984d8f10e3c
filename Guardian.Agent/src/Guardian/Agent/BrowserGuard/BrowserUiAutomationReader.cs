using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Guardian.Core.Browser;

namespace Guardian.Agent.BrowserGuard;

/// <summary>What the browser guard loop reads from browser windows and does to them.</summary>
internal interface IBrowserWindowReader : IDisposable
{
    IReadOnlyList<BrowserWindowObservation> ReadForegroundBrowserWithTabs();
    IReadOnlyList<BrowserWindowObservation> ReadAllBrowserWindows();
    bool TryNavigateWindowToWarning(nint hwnd, string? tabTitle);
    void SetScarewarePhrases(IReadOnlyList<string> phrases);
}

/// <summary>
/// Reads browser windows through UI Automation: the window title, the address bar's URL, whether
/// the window is fullscreen, and background tabs whose titles look like scareware while
/// fullscreen. Off Windows it reads nothing.
/// </summary>
internal sealed class BrowserUiAutomationReader : IBrowserWindowReader
{
    private const int SmCxScreen = 0;
    private const byte VkReturn = 0x0D;
    private const uint KeyEventKeyUp = 0x0002;
    private static readonly HashSet<string> BrowserProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi",
    };

    /// <summary>Shipped next to the agent; a file: URL naming blocked.html is what IsGuardianWarningPage recognises.</summary>
    public static string WarningPagePath => Path.Combine(AppContext.BaseDirectory, "Assets", "blocked.html");

    private UiaClient? _client;
    private IReadOnlyList<string> _phrases = [];

    private UiaClient Client => _client ??= new UiaClient();

    public IReadOnlyList<BrowserWindowObservation> ReadForegroundBrowserWithTabs() =>
        OperatingSystem.IsWindows() ? Read(GetForegroundWindow()) : [];

    public IReadOnlyList<BrowserWindowObservation> ReadAllBrowserWindows()
    {
        var result = new List<BrowserWindowObservation>();
        if (!OperatingSystem.IsWindows())
        {
            return result;
        }

        var windows = new List<nint>();
        EnumWindows((hwnd, _) =>
        {
            if (IsWindowVisible(hwnd))
            {
                windows.Add(hwnd);
            }
            return true;
        }, 0);
        foreach (var hwnd in windows)
        {
            result.AddRange(Read(hwnd));
        }
        return result;
    }

    public bool TryNavigateWindowToWarning(nint hwnd, string? tabTitle)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(WarningPagePath))
        {
            return false;
        }

        using var window = Client.FromHandle(hwnd);
        if (window == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(tabTitle))
        {
            var tabs = window.FindDescendants(UiaIds.TabItem);
            try
            {
                if (!tabs.Any(tab => tab.Name == tabTitle && tab.TrySelect()))
                {
                    return false;
                }
            }
            finally
            {
                tabs.ForEach(tab => tab.Dispose());
            }
        }

        using var addressBar = FindAddressBar(window);
        if (addressBar == null)
        {
            return false;
        }

        SetForegroundWindow(hwnd);
        try
        {
            addressBar.Focus();
        }
        catch (COMException)
        {
            return false;
        }

        if (!addressBar.TrySetValue(new Uri(WarningPagePath).AbsoluteUri))
        {
            return false;
        }

        keybd_event(VkReturn, 0, 0, 0);
        keybd_event(VkReturn, 0, KeyEventKeyUp, 0);
        return true;
    }

    public void SetScarewarePhrases(IReadOnlyList<string> phrases) => _phrases = phrases;

    public void Dispose() => _client?.Dispose();

    private List<BrowserWindowObservation> Read(nint hwnd)
    {
        var result = new List<BrowserWindowObservation>();
        if (hwnd == 0 || BrowserProcessName(hwnd, out int processId) is not { } process)
        {
            return result;
        }

        using var window = Client.FromHandle(hwnd);
        string title = window?.Name ?? string.Empty;
        if (window == null || string.IsNullOrWhiteSpace(title))
        {
            return result;
        }

        using var addressBar = FindAddressBar(window);
        string url = addressBar != null && addressBar.TryGetValue(out string? value) ? value ?? string.Empty : string.Empty;
        bool fullscreen = IsFullscreen(window, addressBar);
        result.Add(new BrowserWindowObservation(process, title, url, fullscreen, processId, hwnd));

        // The active tab's name starts the window title; other tabs are read only when the
        // evaluator says a background tab counts (fullscreen and a scareware title).
        foreach (var tab in window.FindDescendants(UiaIds.TabItem))
        {
            using (tab)
            {
                string tabTitle = tab.Name;
                if (!title.StartsWith(tabTitle, StringComparison.Ordinal)
                    && BrowserGuardEvaluator.IncludeBackgroundTab(tabTitle, fullscreen, _phrases))
                {
                    result.Add(new BrowserWindowObservation(process, tabTitle, string.Empty, fullscreen, processId, hwnd, tabTitle));
                }
            }
        }
        return result;
    }

    /// <summary>Chromium and Firefox expose the address bar as the first Edit; some builds as a ComboBox.</summary>
    private static UiaNode? FindAddressBar(UiaNode window) =>
        window.FindFirstDescendant(UiaIds.Edit) ?? window.FindFirstDescendant(UiaIds.ComboBox);

    /// <summary>
    /// Fullscreen: the window starts at the screen's top edge, is at least as wide as the screen,
    /// and its toolbar is hidden, so the address bar is missing or has empty bounds.
    /// </summary>
    private static bool IsFullscreen(UiaNode window, UiaNode? addressBar)
    {
        if (!window.TryGetBounds(out double top, out double width, out _) || top != 0 || width < GetSystemMetrics(SmCxScreen))
        {
            return false;
        }
        return addressBar == null || (addressBar.TryGetBounds(out _, out _, out bool empty) && empty);
    }

    private static string? BrowserProcessName(nint hwnd, out int processId)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        processId = (int)pid;
        try
        {
            using var process = Process.GetProcessById(processId);
            return BrowserProcesses.Contains(process.ProcessName) ? process.ProcessName : null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);
}
