namespace Guardian.Service;

public sealed partial class ProtectionCoordinator
{
    private readonly partial record struct FinancialWindowHold;

    /// <summary>
    /// Value equality compares all four strings, so equal asks match as duplicates.
    /// </summary>
    private readonly record struct PendingConnectionAsk(string Address, string ToolId, string SessionKey, string RemoteId);
}
