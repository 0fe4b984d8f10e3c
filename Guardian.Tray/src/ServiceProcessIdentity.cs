/*
 * Identifies a launched service process by its id, its start time and its executable path. Matches
 * requires all three to agree, with paths normalized to full paths and compared
 * case-insensitively; MatchesExpectedPath compares only the path.
 */
namespace Guardian.Tray;

using System.IO;

internal sealed record ServiceProcessIdentity(int ProcessId, DateTimeOffset StartedAt, string ExecutablePath)
{
    /// <summary>
    /// A null or empty path never matches, so a process whose main module can't be read counts as a
    /// different process.
    /// </summary>
    internal bool Matches(int processId, DateTimeOffset startedAt, string? executablePath) =>
        ProcessId == processId &&
        StartedAt == startedAt &&
        !string.IsNullOrEmpty(executablePath) &&
        string.Equals(
            Path.GetFullPath(ExecutablePath),
            Path.GetFullPath(executablePath),
            StringComparison.OrdinalIgnoreCase);

    internal bool MatchesExpectedPath(string executablePath) =>
        string.Equals(
            Path.GetFullPath(ExecutablePath),
            Path.GetFullPath(executablePath),
            StringComparison.OrdinalIgnoreCase);
}
