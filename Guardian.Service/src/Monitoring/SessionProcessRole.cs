using System.IO;

namespace Guardian.Service.Monitoring;

internal static class SessionProcessRole
{
    /// <summary>Detects crashpad / updater helpers that must not count as a live remote session host.</summary>
    internal static bool IsHelper(string? processName, string? imagePath)
    {
        var name = string.IsNullOrWhiteSpace(processName)
            ? Path.GetFileName(imagePath ?? "")
            : processName;
        return name.Equals("crashpad_handler.exe", StringComparison.OrdinalIgnoreCase);
    }
}
