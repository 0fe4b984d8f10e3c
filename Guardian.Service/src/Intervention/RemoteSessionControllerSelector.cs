/*
 * Picks the controller for a tool id and runs restart-lock enforcement across all registered
 * controllers. Construction fails unless a GenericProcessController is registered, and it becomes
 * the default for blank or unknown ids.
 */
using System.Collections;
using Guardian.Core.Abstractions;

namespace Guardian.Service.Intervention;

/// <summary>
/// Resolves the interrupt controller for a tool; tools without a dedicated controller
/// default to generic interrupt. Restart locks are enforced across all capable controllers.
/// </summary>
public sealed class RemoteSessionControllerSelector : IRemoteSessionControllerSelector
{
    private readonly IReadOnlyDictionary<string, IRemoteSessionController> _byTool;
    private readonly GenericProcessController _generic;
    private readonly IReadOnlyList<IRemoteSessionController> _all;

    public RemoteSessionControllerSelector(IEnumerable<IRemoteSessionController> controllers)
    {
        var list = controllers.ToList();
        _generic = list.OfType<GenericProcessController>().FirstOrDefault()
                   ?? throw new InvalidOperationException("GenericProcessController must be registered.");
        // ToDictionary throws if two non-generic controllers share a ToolId, differing only by
        // case included.
        _byTool = list.Where(c => c is not GenericProcessController)
            .ToDictionary(c => c.ToolId, c => c, StringComparer.OrdinalIgnoreCase);
        _all = list;
    }

    public IReadOnlyList<IRemoteSessionController> All => _all;

    public IRemoteSessionController Resolve(string? toolId)
    {
        // The id is trimmed before lookup, so " abc " finds the "abc" controller.
        if (!string.IsNullOrWhiteSpace(toolId) && _byTool.TryGetValue(toolId.Trim(), out var selected))
            return selected;
        return _generic;
    }

    public int EnforceAllRestartLocks(DateTimeOffset? now = null)
    {
        var total = 0;
        // Totals are summed per controller; a process can be counted by more than one controller.
        foreach (var controller in _all)
        {
            if (controller is RemoteSessionControllerBase b)
                total += b.EnforceRestartLocks(now);
            else if (controller is GenericProcessController g)
                total += g.EnforceRestartLocks(now);
        }
        return total;
    }
}
