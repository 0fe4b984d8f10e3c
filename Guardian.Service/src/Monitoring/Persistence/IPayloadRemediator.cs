namespace Guardian.Service.Monitoring.Persistence;

public interface IPayloadRemediator
{
    /// <summary>Deletes the payload and watches its path for a reappearance.</summary>
    RemediationResult Remediate(string path, Guid? priorEventId = null, DateTimeOffset? now = null);
}
