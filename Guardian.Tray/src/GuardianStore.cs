using Microsoft.Data.Sqlite;

namespace Guardian.Infrastructure;

/// <summary>
/// The tray's own read-only view of guardian.db. The full store (Guardian.Infrastructure) is net10.0 and cannot load
/// under Mono, so the net48 tray reads the same kv table here; it always opens read-only and never
/// creates the file.
/// </summary>
internal sealed class GuardianStore : IDisposable
{
    public static string DefaultDataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIGuardian");
    private readonly SqliteConnection _db;

    public GuardianStore(string directory, bool readOnly)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(Path.GetFullPath(directory), "guardian.db"), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        _db.Open();
    }

    public string? GetValue(string key)
    {
        using var command = _db.CreateCommand();
        command.CommandText = "SELECT value FROM kv WHERE key=@k";
        command.Parameters.AddWithValue("@k", key);
        return command.ExecuteScalar() as string;
    }

    public void Dispose() => _db.Dispose();
}
