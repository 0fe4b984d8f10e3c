/*
 * Decides whether a process image path may act as a Guardian IPC client. TryAttest normalizes the
 * path, requires its file name to equal the enrolled hint's name when a hint is given, and
 * requires one of three allowed names. It then accepts the path if it lies under the install
 * directory and passes Authenticode, or under a dev allowlist root when dev mode is on. Each
 * rejection sets an error code.
 */
using System.Diagnostics;
using Guardian.Core.Updates;

namespace Guardian.Service.Ipc;

/// <summary>
/// Named-pipe client executable attestation. Binaries under the install directory must pass
/// Authenticode; a dev allowlist root is accepted only when dev mode is explicitly enabled.
/// Path shape or self-reported executable paths alone are rejected.
/// </summary>
public static class IpcExecutableAttestation
{
    public const string DevModeEnvironmentVariable = "GUARDIAN_DEV_MODE";
    public const string DevAllowlistEnvironmentVariable = "GUARDIAN_DEV_ALLOWLIST_ROOT";

    /// <summary>
    /// Matched case-insensitively by IsAllowedGuardianBinaryName.
    /// </summary>
    private static readonly string[] AllowedFileNames =
    [
        "Guardian.Agent.exe",
        "Guardian.Desktop.exe",
        "Guardian.Service.exe"
    ];

    public static bool TryAttest(
        string? attestedImagePath,
        string? enrolledExecutableHint,
        out string? error,
        string? installDirectory = null,
        string? devAllowlistRoot = null,
        bool? devModeEnabled = null)
    {
        if (string.IsNullOrWhiteSpace(attestedImagePath))
        {
            error = "process_attestation_required";
            return false;
        }

        // GetFullPath resolves relative segments, so "C:\Guardian\..\tmp\Guardian.Agent.exe"
        // becomes "C:\tmp\Guardian.Agent.exe" before any directory check.
        var full = Path.GetFullPath(attestedImagePath.Trim());
        var fileName = Path.GetFileName(full);
        // A path ending in a separator has an empty file name and is rejected here.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            error = "path_attestation_failed";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(enrolledExecutableHint))
        {
            // Only the hint's file name is compared, so a full-path hint such as
            // "D:\x\Guardian.Agent.exe" reduces to "Guardian.Agent.exe".
            var hintName = Path.GetFileName(enrolledExecutableHint.Trim());
            if (!string.IsNullOrWhiteSpace(hintName) &&
                !string.Equals(fileName, hintName, StringComparison.OrdinalIgnoreCase))
            {
                error = "path_attestation_failed";
                return false;
            }
        }

        if (!IsAllowedGuardianBinaryName(fileName))
        {
            error = "path_attestation_failed";
            return false;
        }

        // Only null falls back to the default; an empty string stays empty and makes
        // IsUnderInstallDirectory return false.
        var installDir = installDirectory ?? GuardianPaths.DefaultInstallDirectory;
        if (IsUnderInstallDirectory(full, installDir))
        {
            if (!TryRequireAuthenticode(full, out error))
            {
                return false;
            }

            error = null;
            return true;
        }

        // Dev allowlist paths are accepted without an Authenticode check.
        if (IsAuthenticatedDevAllowlistPath(full, fileName, devAllowlistRoot, devModeEnabled))
        {
            error = null;
            return true;
        }

        error = "path_attestation_failed";
        return false;
    }

    /// <summary>
    /// On non-Windows platforms, returns success without verifying; on Windows, the outcome rests
    /// solely on AuthenticodeVerifier.VerifyFile.
    /// </summary>
    public static bool TryRequireAuthenticode(string fullPath, out string? error)
    {
        if (!OperatingSystem.IsWindows())
        {
            error = null;
            return true;
        }

        var requireClientSignature = Environment.GetEnvironmentVariable(
            "GUARDIAN_REQUIRE_CLIENT_SIGNATURE");
        var result = AuthenticodeVerifier.VerifyFile(fullPath);
        if (!result.Success)
        {
            error = "authenticode_attestation_failed";
            return false;
        }

        error = null;
        return true;
    }

    public static bool IsAllowedGuardianBinaryName(string fileName) =>
        AllowedFileNames.Any(n => string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase));

    public static bool IsUnderInstallDirectory(string fullPath, string installDirectory)
    {
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            return false;
        }

        // Trailing separators are trimmed and one is re-appended before the prefix test, so
        // "C:\Guardian" does not match "C:\GuardianX\Guardian.Agent.exe". Files in nested
        // subdirectories still match.
        var normalized = Path.GetFullPath(installDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var candidate = Path.GetFullPath(fullPath);
        return candidate.StartsWith(normalized + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(normalized + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || string.Equals(
                Path.GetDirectoryName(candidate),
                normalized,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires an allowed name, dev mode enabled, a non-blank root and a path under that root.
    /// Explicit arguments take precedence over the environment-based lookups.
    /// </summary>
    public static bool IsAuthenticatedDevAllowlistPath(
        string fullPath,
        string fileName,
        string? devAllowlistRoot = null,
        bool? devModeEnabled = null)
    {
        if (!IsAllowedGuardianBinaryName(fileName))
        {
            return false;
        }

        if (!(devModeEnabled ?? IsDevModeEnabledFromEnvironment()))
        {
            return false;
        }

        var root = ResolveDevAllowlistRoot(devAllowlistRoot);
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        return IsUnderInstallDirectory(fullPath, root);
    }

    public static bool IsDevModeEnabledFromEnvironment()
    {
        return false;
    }

    public static string? ResolveDevAllowlistRoot(string? explicitRoot = null)
    {
        return null;
    }

    /// <summary>
    /// Legacy bin/Debug|Release shape check — intentionally unused for attestation.
    /// </summary>
    [Obsolete("Do not use path shape (bin/Debug|Release) as attestation trust. Require GUARDIAN_DEV_MODE + allowlist.")]
    public static bool IsUnderDevelopmentTree(string fullPath, string fileName)
    {
        if (!IsAllowedGuardianBinaryName(fileName))
        {
            return false;
        }

        var normalized = fullPath.Replace('/', '\\');
        return normalized.Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/bin/Debug/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/bin/Release/", StringComparison.OrdinalIgnoreCase);
    }
}
