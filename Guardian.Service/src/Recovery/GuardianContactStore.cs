/*
 * Keeps the approver contact in memory and in a camel-case JSON file, loading it once at
 * construction and rewriting the whole file on each save. One lock covers both the name read and
 * the save, so a reader always sees a complete document.
 */
using System.Text.Json;
using Guardian.Core.Updates;

namespace Guardian.Service.Recovery;

/// <summary>The approver's name and phone, persisted under the state directory.</summary>
public sealed class GuardianContactStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole on save and never changed in place, so a read under the lock sees one
    /// consistent contact.
    /// </summary>
    private Doc _doc = new();

    public GuardianContactStore(string? directory = null)
    {
        _path = Path.Combine(directory ?? GuardianPaths.StateDirectory, "guardian-contact.json");
        try
        {
            // An untrusted or unreadable file leaves the contact empty.
            if (ProgramDataAcl.CanLoad(_path))
                _doc = JsonSerializer.Deserialize<Doc>(File.ReadAllText(_path), Json) ?? new Doc();
        }
        catch
        {
            // Corrupt JSON or a read error resets to an empty contact instead of failing
            // construction.
            _doc = new Doc();
        }
    }

    public string DisplayName
    {
        get
        {
            lock (_gate) return _doc.DisplayName;
        }
    }

    public void Save(string displayName, string? phone)
    {
        lock (_gate)
        {
            // The name is trimmed and a blank phone is stored as null; a null name throws here,
            // before the contact or the file changes.
            _doc = new Doc { DisplayName = displayName.Trim(), Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim() };
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written while the lock is held, so two saves cannot interleave their writes.
            File.WriteAllText(_path, JsonSerializer.Serialize(_doc, Json));
        }
    }

    private sealed class Doc
    {
        public string DisplayName { get; set; } = "";
        public string? Phone { get; set; }
    }
}
