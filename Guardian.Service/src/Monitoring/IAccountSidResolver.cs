namespace Guardian.Service.Monitoring;

public interface IAccountSidResolver
{
    /// <summary>The account's SID string, or null when it cannot be resolved.</summary>
    string? TryResolve(string? domainName, string? userName);
}
