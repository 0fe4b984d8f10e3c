/*
 * Turns a domain and user name into a Windows security identifier string, returning null off
 * Windows, for a blank user name, or when building or translating the account throws.
 */
using System.Security.Principal;

namespace Guardian.Service.Monitoring;

public sealed class WindowsAccountSidResolver : IAccountSidResolver
{
    public static WindowsAccountSidResolver Instance { get; } = new();

    public string? TryResolve(string? domainName, string? userName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(userName))
            return null;
        try
        {
            var account = string.IsNullOrWhiteSpace(domainName) ? new NTAccount(userName) : new NTAccount(domainName, userName);
            return account.Translate(typeof(SecurityIdentifier)).Value;
        }
        catch
        {
            return null;
        }
    }
}
