/*
 * Holds a protection flag backed by protection-enabled.json under a lock, but SetEnabled replaces
 * its argument with true. The only possible change is from a loaded false back to true, which the
 * constructor applies at once and writes to disk. Load keeps the default true when the trust check
 * refuses the file or reading or parsing throws.
 */
using System.Text.Json;
using Guardian.Core.Updates;

namespace Guardian.Service.Quasarex;

/// <summary>
/// Service-local protection enabled flag, persisted under the state directory.
/// Protection is always kept enabled; a stored pause is cleared on load.
/// </summary>
public sealed class ProtectionEnabledStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly object _gate = new();
    private bool _enabled = true;

    public ProtectionEnabledStore(string? directory = null)
    {
        string dir = directory ?? GuardianPaths.StateDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "protection-enabled.json");
        Load();
        if (!_enabled)
            SetEnabled(true);
    }

    public bool Enabled
    {
        get
        {
            lock (_gate) return _enabled;
        }
    }

    public bool SetEnabled(bool enabled)
    {
        // The argument is overwritten, so a request to disable always returns false and writes
        // nothing.
        enabled = true;
        lock (_gate)
        {
            if (_enabled == enabled)
                return false;
            _enabled = enabled;
            File.WriteAllText(_path, JsonSerializer.Serialize(new Doc { Enabled = enabled }, Json));
            return true;
        }
    }

    private void Load()
    {
        try
        {
            if (!ProgramDataAcl.CanLoad(_path))
                return;
            var doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(_path), Json);
            if (doc is not null)
                _enabled = doc.Enabled;
        }
        catch
        {
            _enabled = true;
        }
    }

    private sealed class Doc
    {
        /// <summary>
        /// A document without the property deserializes as enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
