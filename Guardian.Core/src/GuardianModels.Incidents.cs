namespace Guardian.Core;

/// <summary>
/// Strings start as non-null defaults, and severity starts at low until set.
/// </summary>
public class Finding
{
    public string RuleId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Severity { get; set; } = "low";
    public List<string> EvidenceIds { get; set; } = new();
}

public class Incident
{
    public string IncidentId { get; set; } = "";
    public bool IsDemo { get; set; }
    public string DeviceId { get; set; } = "";
    public string ProcessInstanceId { get; set; } = "";
    public string Image { get; set; } = "";
    /// <summary>
    /// A new incident starts open at low severity. LastSeen holds the default DateTimeOffset until
    /// assigned.
    /// </summary>
    public string Status { get; set; } = "open";
    public string Severity { get; set; } = "low";
    public DateTimeOffset LastSeen { get; set; }
    public string? Feedback { get; set; }
    public InvestigationReport? Investigation { get; set; }
    public List<Finding> Findings { get; set; } = new();
    public List<string> EvidenceIds { get; set; } = new();
    public List<string> CoverageGaps { get; set; } = new();
}

public class SetupCapability
{
    public string Id { get; set; } = "";
    public string? SensorId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Status starts as unknown and Category as sensor. Enabled, Consented and
    /// RequiresAdministrator start false.
    /// </summary>
    public string Status { get; set; } = "unknown";
    public string Category { get; set; } = "sensor";
    public string OperationKind { get; set; } = "";
    public bool Enabled { get; set; }
    public bool Consented { get; set; }
    public bool RequiresAdministrator { get; set; }
    public List<string> Limitations { get; set; } = new();
}

public class AuditEntry
{
    public DateTimeOffset Time { get; set; }
    public string Actor { get; set; } = "";
    public string Action { get; set; } = "";
    public string Target { get; set; } = "";
    public string Detail { get; set; } = "";
}
