/*
 * Plain record of one investigation job for an incident, starting in the "queued" status with zero
 * attempts and threat queries.
 */
namespace Guardian.Api;

using Guardian.Core;
using System.Net.Http;

public sealed class InvestigationJob
{
    public string Id { get; set; } = "";
    public string IncidentId { get; set; } = "";
    public string Status { get; set; } = "queued";
    public bool IsDemo { get; set; }
    public int Attempts { get; set; }
    public int ThreatQueries { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
