using System.Text.Json;
using Guardian.Core.Approval;
using Guardian.Core.Updates;

namespace Guardian.Service.Approval;

/// <summary>
/// The service's one <see cref="ConnectionApprovalBook"/>, persisted under the state directory.
/// </summary>
public sealed class ConnectionApprovalStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly object _gate = new();

    public ConnectionApprovalStore(string? directory = null)
    {
        string dir = directory ?? GuardianPaths.StateDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "connection-approvals.json");
        // A legacy or PIN-era file is rewritten at once in the current schema.
        if (Load())
            Save();
    }

    public ConnectionApprovalBook Book { get; } = new();

    public void Save()
    {
        lock (_gate)
            File.WriteAllText(_path, JsonSerializer.Serialize(Book.Export(), Json));
    }

    private bool Load()
    {
        try
        {
            // An untrusted or unreadable file is ignored and the book starts empty.
            return ProgramDataAcl.CanLoad(_path)
                && Book.Import(JsonSerializer.Deserialize<ConnectionApprovalState>(File.ReadAllText(_path), Json));
        }
        catch
        {
            return false;
        }
    }
}
