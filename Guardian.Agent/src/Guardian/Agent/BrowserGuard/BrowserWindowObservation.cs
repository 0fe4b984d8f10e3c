/*
 * Records one observed browser window and builds a key that tells windows and tabs apart.
 */
namespace Guardian.Agent.BrowserGuard;

public sealed record BrowserWindowObservation(
    string ProcessName,
    string Title,
    string Url,
    bool IsFullscreen,
    int ProcessId = 0,
    nint Hwnd = 0,
    string? TabTitle = null)
{
    public string WindowKey
    {
        get
        {
            // Uses process id and handle only when both are set, otherwise name and title; a
            // non-blank tab title is appended.
            var key = ProcessId > 0 && Hwnd != 0
                ? $"{ProcessId}:{Hwnd.ToInt64()}"
                : $"{ProcessName}:{Title}";
            return string.IsNullOrWhiteSpace(TabTitle) ? key : key + "|tab:" + TabTitle;
        }
    }
}
