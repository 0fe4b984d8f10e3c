/*
 * Locates, attests and controls Agent executables. Resolve returns the path to launch,
 * IsApprovedAgentImage decides whether a path is the accepted Agent binary, and the process
 * helpers list processes by the Agent name, filter them by session and by that same attestation,
 * then report on them or kill them. While AllowsConfiguredPath is false, only the fixed default
 * executable counts as approved, with its signature checked on Windows, and any other image
 * running under the Agent name is treated as an impostor.
 */
using System.Diagnostics;
using System.Security.Principal;
using Guardian.Core;
using Guardian.Core.Diagnostics;
using Guardian.Core.Updates;
using Guardian.Service.Ipc;

namespace Guardian.Service.Agent;

public static class AgentPathResolver
{
    public const string AgentFileName = "Guardian.Agent.exe";

    /// <summary>
    /// Configured Agent paths are not trusted; while this is false, Resolve only accepts
    /// the fixed ProgramData Agent path.
    /// </summary>
    public static bool AllowsConfiguredPath => false;

    /// <summary>
    /// With AllowsConfiguredPath false, overridePath, the environment variable and the path file
    /// are ignored, and the result is the default executable or null. Otherwise the first usable
    /// path wins in this order: override, GUARDIAN_AGENT_PATH, the path file, the default
    /// executable, then build-output locations near the base directory.
    /// </summary>
    public static string? Resolve(string? overridePath = null)
    {
        if (!AllowsConfiguredPath)
        {
            var fixedPath = GuardianPaths.DefaultAgentExecutable;
            return IsUsableAgentPath(fixedPath) ? fixedPath : null;
        }

        if (IsUsableAgentPath(overridePath)) return overridePath;

        var env = Environment.GetEnvironmentVariable("GUARDIAN_AGENT_PATH");
        if (IsUsableAgentPath(env)) return env;

        // Read the configured path file only when the ProgramData ACL check allows loading it.
        if (ProgramDataAcl.CanLoad(GuardianPaths.AgentPathFile))
        {
            // Surrounding whitespace, such as a trailing newline, is trimmed before the path is
            // checked.
            var text = File.ReadAllText(GuardianPaths.AgentPathFile).Trim();
            if (IsUsableAgentPath(text)) return text;
        }

        if (IsUsableAgentPath(GuardianPaths.DefaultAgentExecutable)) return GuardianPaths.DefaultAgentExecutable;

        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.GetFullPath(Path.Combine(baseDir, AgentFileName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "Guardian.Agent", AgentFileName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Guardian.Agent", "bin", "Debug", "net10.0-windows", AgentFileName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Guardian.Agent", "bin", "Debug", "net10.0-windows10.0.26100.0", "win-x64", AgentFileName)),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "Guardian.Agent", "bin", "Release", "net10.0-windows", AgentFileName))
        };

        foreach (var candidate in candidates)
        {
            if (IsUsableAgentPath(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>
    /// Error codes: agent_executable_missing for an unusable path, and agent_image_not_allowed for
    /// a wrong file name or any path other than the default; authenticode_attestation_failed means
    /// signature verification failed. Paths are normalized with GetFullPath and compared
    /// case-insensitively; off Windows the signature step is skipped.
    /// </summary>
    public static bool IsApprovedAgentImage(string? path, out string? error)
    {
        error = null;
        if (!IsUsableAgentPath(path))
        {
            error = "agent_executable_missing";
            return false;
        }

        var full = Path.GetFullPath(path!);
        if (!string.Equals(Path.GetFileName(full), AgentFileName, StringComparison.OrdinalIgnoreCase))
        {
            error = "agent_image_not_allowed";
            return false;
        }

        if (!AllowsConfiguredPath)
        {
            var fixedPath = Path.GetFullPath(GuardianPaths.DefaultAgentExecutable);
            if (!string.Equals(full, fixedPath, StringComparison.OrdinalIgnoreCase))
            {
                error = "agent_image_not_allowed";
                return false;
            }

            if (OperatingSystem.IsWindows())
            {
                if (!AuthenticodeVerifier.VerifyFile(full).Success)
                {
                    error = "authenticode_attestation_failed";
                    return false;
                }
            }

            return true;
        }

        // With configured paths allowed, the decision and its error come from
        // IpcExecutableAttestation.
        return IpcExecutableAttestation.TryAttest(full, AgentFileName, out error);
    }

    /// <summary>
    /// A marker disables a path: for X.exe, an existing X.exe.disabled makes it unusable, and so
    /// does a path that itself ends in .disabled.
    /// </summary>
    public static bool IsUsableAgentPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        if (path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)) return false;
        if (File.Exists(path + ".disabled")) return false;

        return File.Exists(path);
    }

    public static bool IsApprovedAgentRunningInSession(int sessionId)
    {
        // Zero and negative session ids are rejected without listing any processes.
        if (sessionId <= 0)
        {
            return false;
        }

        try
        {
            foreach (var p in Process.GetProcessesByName("Guardian.Agent"))
            {
                try
                {
                    if (p.SessionId != sessionId)
                    {
                        continue;
                    }

                    var imagePath = PipeClientIdentity.TryGetProcessImagePath(p.Id);
                    // A process whose image path cannot be read fails attestation and is not
                    // counted as approved.
                    if (IsApprovedAgentImage(imagePath, out _))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    GuardianDiag.Warning(ex, $"Could not inspect Guardian.Agent pid={p.Id}");
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not enumerate Guardian.Agent processes while checking session {sessionId}");
            return false;
        }

        return false;
    }

    public static int TryStopImpostorAgentsInSession(int sessionId)
        => StopAgentsInSession(sessionId, approvedOnly: false, impostorsOnly: true);

    public static int TryStopApprovedAgentsInSession(int sessionId)
        => StopAgentsInSession(sessionId, approvedOnly: true, impostorsOnly: false);

    /// <summary>
    /// Returns how many processes were killed. Impostor mode kills each Agent-named process in the
    /// session that fails attestation, including ones whose image path cannot be read; approved
    /// mode kills only attested ones. Each kill takes the whole process tree. Failures on one
    /// process are logged and skipped; a listing failure returns the count so far.
    /// </summary>
    private static int StopAgentsInSession(int sessionId, bool approvedOnly, bool impostorsOnly)
    {
        if (sessionId <= 0) return 0;

        var stopped = 0;
        try
        {
            foreach (var p in Process.GetProcessesByName("Guardian.Agent"))
            {
                try
                {
                    if (p.SessionId != sessionId) continue;

                    var path = PipeClientIdentity.TryGetProcessImagePath(p.Id);
                    var approved = IsApprovedAgentImage(path, out _);
                    if (impostorsOnly && approved) continue;
                    if (approvedOnly && !approved) continue;

                    p.Kill(entireProcessTree: true);
                    stopped++;
                }
                catch (Exception ex)
                {
                    GuardianDiag.Warning(ex, $"Could not stop Guardian.Agent pid={p.Id} in session {sessionId}");
                }
                finally
                {
                    p.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not enumerate Guardian.Agent processes in session {sessionId}");
            return stopped;
        }

        return stopped;
    }

    /// <summary>
    /// Writes the path file that Resolve reads only when AllowsConfiguredPath is true.
    /// </summary>
    public static void WriteConfiguredPath(string agentExecutablePath)
    {
        GuardianPaths.EnsureDirectories();
        File.WriteAllText(GuardianPaths.AgentPathFile, agentExecutablePath);
    }
}
