namespace Guardian.Tray;

internal static class DesktopUriPolicy
{
    /// <summary>
    /// Accepts only the API's launch URL on this port, http://127.0.0.1:{port}/#token=..., with a
    /// non-empty token: no user info, query or other path, and the fragment callers slice at 7.
    /// </summary>
    internal static bool TryParseLaunchUri(string? value, int port, out Uri uri)
    {
        var prefix = $"http://127.0.0.1:{port}/#token=";
        uri = null!;
        if (value is null || value.Length <= prefix.Length || !value.StartsWith(prefix, StringComparison.Ordinal) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var parsed) || parsed.Fragment.Length <= 7) return false;
        uri = parsed;
        return true;
    }
}
