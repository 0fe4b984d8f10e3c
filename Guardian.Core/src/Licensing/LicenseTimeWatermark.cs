/*
 * Keeps two persisted licensing values: a UTC floor that only moves forward, and a clock skew
 * clamped just inside one day. Each value lives in a text file with a .bak copy in the same
 * directory. The constructor loads the primary file first; if that fails it loads the backup and
 * rewrites the primary from it. Public reads and writes go through one lock. Each change is
 * written to disk at once, and write failures are logged rather than thrown, so the in-memory
 * value still applies.
 */
using System.Globalization;
using System.IO;
using Guardian.Core.Diagnostics;

namespace Guardian.Core.Licensing;

/// <summary>
/// Persistent floor for signed <c>issued_at_utc</c> (clock-rollback defense), so a
/// machine-local attacker cannot push the wall clock backward, reinstall, or replay an
/// older stored license.
/// </summary>
public sealed class LicenseTimeWatermark
{
    private readonly string _path;
    private readonly string _bakPath;
    private readonly string _skewPath;
    private readonly string _skewBakPath;
    private DateTimeOffset? _watermark;
    private TimeSpan _clockSkew;
    private readonly object _gate = new();

    public LicenseTimeWatermark(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuasaRex", "Guardian", "state", "license-time-watermark.txt");
        _bakPath = _path + ".bak";
        // The skew file sits beside the watermark file, so a custom path moves both; a path with
        // no directory part falls back to ".".
        _skewPath = Path.Combine(Path.GetDirectoryName(_path) ?? ".", "license-clock-skew.txt");
        _skewBakPath = _skewPath + ".bak";

        // Load runs before the object is shared, so it sets the fields without taking _gate.
        Load();
    }

    /// <summary>Most recent trusted issued_at lower bound; null until first successful activation.</summary>
    public DateTimeOffset? Value
    {
        get { lock (_gate) return _watermark; }
    }

    /// <summary>
    /// Offset to ADD to the local clock once mismatch with trusted server time is observed
    /// (bounded).
    /// </summary>
    public TimeSpan ClockSkew
    {
        get { lock (_gate) return _clockSkew; }
    }

    /// <summary>
    /// Raise the watermark to the larger of the supplied time and the current floor.
    /// Ignores null. Backward movement and equal values are no-ops.
    /// </summary>
    public void Observe(DateTimeOffset? observedUtc)
    {
        if (observedUtc is null)
            return;

        // The value is stored as UTC, so 12:00+02:00 is kept as 10:00+00:00.
        var candidate = observedUtc.Value.ToUniversalTime();
        lock (_gate)
        {
            // Equal or earlier values return before any disk write; with a floor of 10:00Z, both
            // 09:59Z and 10:00Z are ignored.
            if (_watermark is { } current && candidate <= current)
                return;
            _watermark = candidate;
            PersistUnlocked();
        }
    }

    public void SetClockSkew(TimeSpan skew)
    {
        // Absolute bound: just under ±24h
        const double max = 86400d;
        // Clamps to ±86399 seconds, which stays inside the strict ±86400 range that TryLoadSkew
        // accepts; a 30-hour skew (108000 s) is stored as 86399 s.
        var seconds = Math.Clamp(skew.TotalSeconds, -max + 1, max - 1);

        lock (_gate)
        {
            _clockSkew = TimeSpan.FromSeconds(seconds);
            PersistSkewUnlocked();
        }
    }

    private void Load()
    {
        // If neither file loads, the field keeps its default: a null watermark or zero skew.
        if (!TryLoadWatermark(_path))
        {
            if (TryLoadWatermark(_bakPath))
            {
                GuardianDiag.Warning("Loaded license watermark from .bak; restoring primary");
                // Rewriting the primary from the loaded backup value puts the two files back in
                // step.
                try { PersistUnlocked(); }
                catch (Exception ex) { GuardianDiag.Warning(ex, "watermark primary restore failed"); }
            }
            else if (File.Exists(_path) || File.Exists(_bakPath))
            {
                // Both unreadable → log at Error level.
                GuardianDiag.Error(new InvalidDataException("license-time-watermark unreadable"),
                    "License time watermark load failed; clock-rollback floor unavailable until next check-in");
            }
        }

        if (!TryLoadSkew(_skewPath))
        {
            if (TryLoadSkew(_skewBakPath))
            {
                GuardianDiag.Warning("Loaded license clock skew from .bak; restoring primary");
                try { PersistSkewUnlocked(); }
                catch (Exception ex) { GuardianDiag.Warning(ex, "clock skew primary restore failed"); }
            }
            else if (File.Exists(_skewPath) || File.Exists(_skewBakPath))
            {
                GuardianDiag.Warning("License clock skew file unreadable; using 0 until next check-in");
            }
        }
    }

    private bool TryLoadWatermark(string path)
    {
        try
        {
            // A path refused by the ACL check counts as not loaded, so the caller moves on to the
            // backup.
            if (!Core.Updates.ProgramDataAcl.CanLoad(path))
                return false;
            var txt = File.ReadAllText(path).Trim();
            // An empty or whitespace-only file fails silently, without the corruption warning.
            if (string.IsNullOrEmpty(txt))
                return false;
            // RoundtripKind reads the ISO 8601 "O" text that PersistUnlocked writes.
            if (!DateTimeOffset.TryParse(txt, null, DateTimeStyles.RoundtripKind, out var parsed))
            {
                GuardianDiag.Warning("Corrupt license watermark at " + path + "; keeping last good / trying backup");
                return false;
            }
            _watermark = parsed.ToUniversalTime();
            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "Failed to load license watermark from " + path);
            return false;
        }
    }

    private bool TryLoadSkew(string path)
    {
        try
        {
            if (!Core.Updates.ProgramDataAcl.CanLoad(path))
                return false;
            var txt = File.ReadAllText(path).Trim();
            // Empty text fails TryParse here, so an empty skew file does log a warning, unlike an
            // empty watermark file.
            if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ||
                seconds <= -86400 || seconds >= 86400)
            {
                GuardianDiag.Warning("Corrupt license clock skew at " + path + "; keeping last good / trying backup");
                return false;
            }
            _clockSkew = TimeSpan.FromSeconds(seconds);
            return true;
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "Failed to load license clock skew from " + path);
            return false;
        }
    }

    private void PersistUnlocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The directory is created even before any watermark exists; with no watermark,
            // nothing is written.
            if (_watermark is not { } wm)
                return;

            var payload = wm.UtcDateTime.ToString("O");
            // The primary is written before the backup; if the primary write throws, the backup is
            // left untouched and the outer handler logs the error.
            File.WriteAllText(_path, payload);
            try { File.WriteAllText(_bakPath, payload); }
            catch (Exception ex) { GuardianDiag.Warning(ex, "license watermark .bak write failed"); }
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "license watermark persist failed; in-memory floor still applies");
        }
    }

    private void PersistSkewUnlocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_skewPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // G17 with the invariant culture writes the double exactly, matching the invariant
            // parse in TryLoadSkew.
            var payload = _clockSkew.TotalSeconds.ToString("G17", CultureInfo.InvariantCulture);
            File.WriteAllText(_skewPath, payload);
            try { File.WriteAllText(_skewBakPath, payload); }
            catch (Exception ex) { GuardianDiag.Warning(ex, "license clock skew .bak write failed"); }
        }
        catch (Exception ex)
        {
            GuardianDiag.Error(ex, "license clock skew persist failed; in-memory skew still applies");
        }
    }
}
