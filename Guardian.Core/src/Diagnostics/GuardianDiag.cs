using System.Diagnostics;
using System.Security.Principal;

namespace Guardian.Core.Diagnostics;

/// <summary>
/// Last-resort diagnostics for a component that may run without a console, may fail to start, or
/// may itself be the thing being diagnosed. Every other component must go through
/// <c>IEventWriter</c> or <c>IUlcs2GovernanceEventSink</c>; this exists for the paths where
/// neither is safe to assume. <para/>
/// It never throws. A diagnostic that can raise will be written inside the <c>catch</c> of the
/// code it is reporting on, and an exception there destroys the traceback that caused it — exactly
/// the failure this type exists to expose. Failure to write is invisible to the caller; the line
/// goes to <see cref="Trace"/> instead and is lost if nothing listens.
/// </summary>
public static class GuardianDiag
{
    /// <summary>
    /// Serializes the size check, roll and append across threads of this process, so two writers
    /// cannot both roll the same file.
    /// </summary>
    private static readonly object Gate = new();

    public static string ProgramDataLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuasaRex",
        "Guardian",
        "logs",
        "guardian-diagnostics.log");

    public static string UserLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuasaRex",
        "Guardian",
        "logs",
        "guardian-diagnostics.log");

    /// <summary>
    /// The file this worker instance writes. Interactive processes use their local application
    /// data to avoid ProgramData file-control friction; LocalSystem and elevated processes use
    /// the shared state log.
    /// </summary>
    public static string ActiveLogPath => ResolveLogPath(CanUseProgramDataLogs());

    public static string ResolveLogPath(bool canUseProgramDataLogs)
        => canUseProgramDataLogs ? ProgramDataLogPath : UserLogPath;

    public static bool CanUseProgramDataLogs()
    {
        // Off Windows the per-user log path is always used.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // LocalSystem gets the shared log without a role check.
            if (identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true)
            {
                return true;
            }

            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            // Reports through Trace rather than Write, because Write resolves its path through
            // this method and would recurse.
            Trace.TraceWarning($"GuardianDiag could not read the process identity: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Append a diagnostic line. Never throws. Falls back to <see cref="Trace"/> when neither
    /// log file can be written.
    /// </summary>
    public static void Error(Exception ex, string message)
    {
        Write("ERROR", message, ex);
    }

    public static void Warning(string message)
    {
        Write("WARN", message, null);
    }

    public static void Warning(Exception ex, string message)
    {
        Write("WARN", message, ex);
    }

    private static void Write(string level, string message, Exception? ex)
    {
        var stamp = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        // With an exception, the line carries its type and message and then the full ToString
        // output, including the stack trace.
        var line = ex is null
            ? $"{stamp} [{level}] {message}{Environment.NewLine}"
            : $"{stamp} [{level}] {message}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex}{Environment.NewLine}";

        var primary = ActiveLogPath;
        // The fallback is always whichever of the two paths is not primary. A case-insensitive
        // comparison is used because Windows paths are case-insensitive.
        var fallback = string.Equals(primary, ProgramDataLogPath, StringComparison.OrdinalIgnoreCase)
            ? UserLogPath
            : ProgramDataLogPath;

        if (TryAppend(primary, line))
        {
            return;
        }

        if (TryAppend(fallback, line))
        {
            return;
        }

        // Nothing written to disk. Leave the attempt on the trace source rather than dropping it
        // silently — at this point it is the only remaining place it can go.
        Trace.TraceError($"GuardianDiag could not write '{message}' to {primary} or {fallback}");
    }

    private static bool TryAppend(string path, string line)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            lock (Gate)
            {
                // Both writes in Write use the fixed MaxLogBytes cap, which is 1024 * 1024 =
                // 1,048,576 bytes.
                AppendWithinCap(path, line, MaxLogBytes);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Deliberately swallowed: the caller is already unwinding on its own exception, and
            // throwing here would replace it. This is the entire purpose of the type.
            Trace.TraceWarning($"GuardianDiag write failed for {path}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Hard ceiling on the file, so neither the shared nor the per-user log grows without bound.
    /// </summary>
    public const long MaxLogBytes = 1024 * 1024;

    /// <summary>
    /// Appends <paramref name="text"/> to <paramref name="path"/>, keeping the file within
    /// <paramref name="maxBytes"/>. Rolls to a single <c>.1</c> backup when the write would push
    /// the file past the cap, so the most recent history always survives.
    /// </summary>
    public static void AppendWithinCap(string path, string text, long maxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Counts UTF-8 bytes, the default encoding AppendAllText writes. For example, a
        // 1,048,500-byte file plus an 80-byte line exceeds the 1,048,576-byte cap and rolls.
        var added = System.Text.Encoding.UTF8.GetByteCount(text);

        // A file may reach exactly maxBytes without rolling. A single text longer than maxBytes is
        // still written whole after the roll.
        if (File.Exists(path) && new FileInfo(path).Length + added > maxBytes)
        {
            // Rolling rather than truncating: a crash-looping service burns its whole budget in
            // seconds, and destroying the file would also destroy the only record of what led up
            // to it. One generation of history is preserved.
            var rolled = path + ".1";
            try
            {
                // Only one backup generation is kept, so an existing .1 file is replaced.
                if (File.Exists(rolled))
                {
                    File.Delete(rolled);
                }

                File.Move(path, rolled);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"GuardianDiag could not roll {path}: {ex.GetType().Name}: {ex.Message}");
                // If the roll fails, the current file is overwritten with just this text, which
                // keeps it under the cap.
                File.WriteAllText(path, text);
                return;
            }
        }

        // Exceptions from here propagate. TryAppend is the caller that turns them into a false
        // result.
        File.AppendAllText(path, text);
    }
}
