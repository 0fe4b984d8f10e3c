using Guardian.Core.Ipc;

namespace Guardian.Core.Correlation;

/// <summary>
/// Containment of Windows-style full paths on any host: either separator, any case, "." and ".."
/// resolved, and a sibling such as C:\AppEvil is not under C:\App. Relative paths are never under.
/// </summary>
public static class WindowsFullPath
{
    public static bool IsUnder(string? path, string? root)
    {
        if (path is null || root is null || !IsFullyQualified(path) || !IsFullyQualified(root))
            return false;
        try
        {
            // '\' becomes '/' so a non-Windows host splits the same segments; Windows accepts both.
            return PipeServerAttestation.IsUnderDirectory(path.Replace('\\', '/'), root.Replace('\\', '/'));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsFullyQualified(string path) =>
        Path.IsPathFullyQualified(path) ||
        (path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/');
}
