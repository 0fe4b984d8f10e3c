using Guardian.Core.Diagnostics;

namespace Guardian.Core.Updates;

/// <summary>
/// The update-in-progress flag. Windows services never learn WHY they are stopped: a Stop from the SCM,
/// a reboot, a crash and the documented self-apply stop all arrive as the same stop command.
///
/// The flag is read at the start of shutdown: "this is our own update, not an unknown stop".
///
/// The contents carry the intended release and package when they are known, so the
/// recognition is release-specific. A bare timestamp is still accepted.
/// </summary>
public static class UpdateStopMarker
{
    public static string DefaultPath =>
        Path.Combine(ProgramDataAcl.ProtectedRoot, "updates", "update-stop-in-progress.flag");

    /// <summary>
    /// Write stamps the flag with the current time and hardens it to SYSTEM+Administrators. Explicit
    /// version/sha256/package values replace the stored ones; omitted values keep what the existing marker holds.
    /// </summary>
    public static void Write(string? path = null, string? version = null, string? sha256Hex = null, string? packagePath = null)
    {
        try
        {
            string file = path ?? DefaultPath;
            // Read before writing so that omitted fields carry over from the previous marker.
            var existing = TryRead(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The stamp is refreshed on every write, even when all other fields are carried over.
            // This restarts both StaleAfter and SetupTrustWindow.
            var stamp = DateTimeOffset.UtcNow;
            var v = !string.IsNullOrWhiteSpace(version) ? version.Trim() : existing?.Version;
            var h = !string.IsNullOrWhiteSpace(sha256Hex) ? sha256Hex.Trim() : existing?.Sha256Hex;
            var p = !string.IsNullOrWhiteSpace(packagePath) ? packagePath.Trim() : existing?.PackagePath;
            var next = new Contents(stamp, v, h, p);
            File.WriteAllText(file, Format(next));
            ProgramDataAcl.TryHardenSystemAdministratorsOnlyFile(file);
        }
        catch (Exception ex)
        {
            // The whole write is best-effort. Callers get no signal that the marker is missing.
            GuardianDiag.Warning(ex, "Update stop marker was not written; the stop may be reported as service_stop");
        }
    }

    public static Contents? TryRead(string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }

            // Content whose first line is not a timestamp parses to null, which TryRead reports
            // the same way as a missing file.
            return Parse(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Update stop marker at " + file + " could not be read");
            return null;
        }
    }

    public sealed record Contents(
        DateTimeOffset WrittenAt,
        string? Version,
        string? Sha256Hex,
        string? PackagePath
    );

    /// <summary>
    /// Release-specific proof for the stop marker: the marker is within SetupTrustWindow (and not more than a
    /// minute in the future), names a version, hash and package, the package lies under the updates root, and
    /// its SHA256 still equals the written value.
    /// </summary>
    public static bool PackageMatches(Contents contents, DateTimeOffset now, string? updatesRoot = null)
    {
        // Two bounds apply. With the marker written at 10:00, now = 10:11 is past the 10-minute
        // window. Now = 09:58 is more than a minute before the stamp. Both are rejected.
        if (now - contents.WrittenAt > SetupTrustWindow || now < contents.WrittenAt.AddMinutes(-1))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(contents.Version) || string.IsNullOrWhiteSpace(contents.Sha256Hex) || string.IsNullOrWhiteSpace(contents.PackagePath))
        {
            return false;
        }

        string root = updatesRoot ?? Path.Combine(ProgramDataAcl.ProtectedRoot, "updates");
        // Containment is checked before the file is opened, so a package path outside the root is
        // never read.
        if (!Guardian.Core.Correlation.WindowsFullPath.IsUnder(contents.PackagePath!, root))
        {
            return false;
        }

        try
        {
            // FileShare.ReadWrite lets the hash run while another handle has the package open for
            // writing.
            using var stream = new FileStream(contents.PackagePath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // ToHexString yields uppercase, so the case-insensitive compare also accepts a
            // lowercase stored hash.
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            return actual.Equals(contents.Sha256Hex!.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Update package hash could not be checked");
            return false;
        }
    }

    /// <summary>
    /// The write instant on the first line, followed by optional version=, sha256= and package= lines.
    /// A missing field simply cannot satisfy PackageMatches.
    /// </summary>
    internal static string Format(Contents contents)
    {
        // The "O" round-trip format keeps the offset, and Parse reads it back with RoundtripKind.
        var lines = new System.Collections.Generic.List<string>
        {
            contents.WrittenAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        };
        if (!string.IsNullOrWhiteSpace(contents.Version))
        {
            lines.Add("version=" + contents.Version.Trim());
        }

        if (!string.IsNullOrWhiteSpace(contents.Sha256Hex))
        {
            lines.Add("sha256=" + contents.Sha256Hex.Trim());
        }

        if (!string.IsNullOrWhiteSpace(contents.PackagePath))
        {
            lines.Add("package=" + contents.PackagePath.Trim());
        }

        // Blank fields are left out rather than written as an empty "key=".
        return string.Join(Environment.NewLine, lines);
    }

    internal static Contents? Parse(string text)
    {
        // Splitting on both '\r' and '\n' handles CRLF and LF files alike, and drops blank lines.
        var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || !DateTimeOffset.TryParse(lines[0], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var written))
        {
            return null;
        }

        string? version = null;
        string? sha256 = null;
        string? package = null;
        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            var equal = line.IndexOf('=');
            // Lines without '=' or with an empty key are skipped. Unknown keys are ignored, and a
            // repeated key keeps its last value.
            if (equal <= 0)
            {
                continue;
            }

            var key = line[..equal].Trim();
            var value = line[(equal + 1)..].Trim();
            if (key.Equals("version", StringComparison.OrdinalIgnoreCase))
            {
                version = value;
            }
            else if (key.Equals("sha256", StringComparison.OrdinalIgnoreCase))
            {
                sha256 = value;
            }
            else if (key.Equals("package", StringComparison.OrdinalIgnoreCase))
            {
                package = value;
            }
        }

        return new Contents(written, version, sha256, package);
    }

    /// <summary>
    /// How long the flag answers "this is ours" after the marker's last write. An older marker
    /// is treated as a leftover and removed by IsSet.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Hard upper bound for setup authority derived from the marker, measured from the marker write instant.
    /// </summary>
    public static readonly TimeSpan SetupTrustWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Checks age against StaleAfter only, with no hash or package check. A marker 10 to 30 minutes
    /// old is set here but already fails PackageMatches.
    /// </summary>
    public static bool IsSet(string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            if (!File.Exists(file))
            {
                return false;
            }

            // Fresh only while written recently. A leftover must age out: otherwise a later, unrelated stop
            // could recognize it. The first check to see a stale marker removes it.
            var contents = TryRead(file);
            // A marker that fails to parse (contents null) still counts as set and is never aged
            // out by this check.
            if (contents is not null && DateTimeOffset.UtcNow - contents.WrittenAt > StaleAfter)
            {
                // Clear swallows its own failures, so a stale file that cannot be deleted still
                // answers false.
                Clear(file);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Update stop marker check failed");
            return false;
        }
    }

    public static void Clear(string? path = null)
    {
        string file = path ?? DefaultPath;
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            GuardianDiag.Warning(ex, "Update stop marker at " + file + " could not be cleared");
        }
    }
}
