/*
 * Gives each state directory a stable install id of the form "i-" plus 32 hex digits. The id is
 * cached per process under the directory's full path, and a lock serializes the first resolution.
 * Resolution reads install-id.txt, normalizes the legacy underscore form and validates the result.
 * If there is no usable id, it generates one and writes it. On Windows, a reparse point at the
 * file or in its ancestry is removed if possible. If one remains, an unpersisted random id is
 * returned instead of reading or writing through the link.
 */
using Guardian.Core.Diagnostics;
using Guardian.Core.Licensing;
using Guardian.Core.Updates;

namespace Guardian.Service.Quasarex;

/// <summary>
/// This machine's installation id — a stable, non-secret identifier.
///
/// Stored as a plain file under <see cref="GuardianPaths.StateDirectory"/> (no secret).
/// Generated lazily and idempotently — repeated calls always return the same value
/// for a given state directory.
/// </summary>
public static class InstallIdStore
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keys are compared case-insensitively, so differently cased spellings of the same directory
    /// share one id.
    /// </summary>
    private static readonly Dictionary<string, string> ProcessIds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns this install's id, creating and persisting one on first call. Pass an
    /// explicit directory for tests; omit it in production to use
    /// <see cref="GuardianPaths.StateDirectory"/>.
    /// </summary>
    public static string GetOrCreate(string? directory = null)
    {
        string dir = directory ?? GuardianPaths.StateDirectory;
        // The full path is the cache key, so relative and absolute spellings of one directory
        // resolve to the same entry.
        string fullKey = Path.GetFullPath(dir);

        lock (Gate)
        {
            if (ProcessIds.TryGetValue(fullKey, out string? cached))
                return cached;

            Directory.CreateDirectory(dir);
            string resolved = ReadOrCreate(dir);
            ProcessIds[fullKey] = resolved;
            return resolved;
        }
    }

    private static string ReadOrCreate(string dir)
    {
        string path = Path.Combine(dir, "install-id.txt");

        if (InstallIdPathIsLink(path))
        {
            GuardianDiag.Warning($"Refusing install id at {path}: the path is a shortcut or link.");
            if (ProgramDataAcl.IsReparsePoint(path))
                ProgramDataAcl.TryRemoveUntrusted(path, "install_id_reparse");
        }

        // The link check runs again after the removal attempt, so a successfully removed link lets
        // normal reading proceed.
        if (!InstallIdPathIsLink(path))
        {
            if (TryReadExisting(path) is { } existing)
                return existing;
        }
        else
        {
            GuardianDiag.Warning($"Could not replace the install id link at {path}; not writing through it.");
            // This id is not written to disk; GetOrCreate still caches it, so it is stable for
            // this process only.
            return "i-" + Guid.NewGuid().ToString("N");
        }

        // Reached when there is no file or its content failed validation; the new id overwrites
        // whatever was there.
        string fresh = "i-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(path, fresh);
            if (ProgramDataAcl.IsUnderProtectedTree(path))
                ProgramDataAcl.TryHardenSystemOnlyFile(path);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not persist install id at {path}");
        }
        // Even if the write failed, the fresh id is returned and cached, so a later process may
        // generate a different one.
        return fresh;
    }

    private static string? TryReadExisting(string path)
    {
        if (!File.Exists(path))
            return null;

        string? raw = null;
        try
        {
            raw = File.ReadAllText(path).Trim();
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, $"Could not read install id at {path}");
        }

        // The trust check comes after the first read. A failing file has its permissions reset and
        // is then kept, with a second read if the first one failed.
        if (!ProgramDataAcl.CanLoad(path))
        {
            GuardianDiag.Warning(
                $"Install id at {path} failed the trust check. Resetting owner and permissions and keeping the existing id.");
            if (ProgramDataAcl.IsUnderProtectedTree(path))
                ProgramDataAcl.TryHardenSystemOnlyFile(path);
            if (raw is null)
            {
                try { raw = File.ReadAllText(path).Trim(); }
                catch (Exception ex) { GuardianDiag.Warning(ex, $"Could not read install id at {path} after resetting permissions"); }
            }
        }

        if (raw is null)
            return null;

        string normalized = Normalize(raw);
        // Content that LicenseLeaseCrypto.IsValidInstallId rejects yields null, which makes
        // ReadOrCreate replace the file.
        if (!LicenseLeaseCrypto.IsValidInstallId(normalized))
            return null;

        // The file is rewritten only when normalization changed the text, such as a legacy
        // underscore id.
        if (!string.Equals(raw, normalized, StringComparison.Ordinal))
        {
            try
            {
                File.WriteAllText(path, normalized);
                if (ProgramDataAcl.IsUnderProtectedTree(path))
                    ProgramDataAcl.TryHardenSystemOnlyFile(path);
            }
            catch (Exception ex)
            {
                GuardianDiag.Warning(ex, $"Could not rewrite install id at {path}");
            }
        }

        return normalized;
    }

    /// <summary>
    /// Normalizes legacy underscore device ids (<c>i_</c> + 32 hex) to the hyphen
    /// form (<c>i-</c> + 32 lower-case hex).
    /// </summary>
    private static string Normalize(string value)
    {
        // Example: "i_" plus 32 mixed-case hex characters (34 in all) becomes "i-" plus the same
        // 32 in lower case. Any non-hex character, or a different length, returns the value
        // unchanged.
        if (value.StartsWith("i_", StringComparison.Ordinal) && value.Length == 34)
        {
            for (int i = 2; i < value.Length; i++)
            {
                char c = value[i];
                if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F')))
                    return value;
            }
            return "i-" + value.AsSpan(2).ToString().ToLowerInvariant();
        }
        return value;
    }

    private static bool InstallIdPathIsLink(string path) =>
        OperatingSystem.IsWindows()
        && (ProgramDataAcl.IsReparsePoint(path)
            || ProgramDataAcl.HasReparseAncestorUnderProtectedTree(path));
}
