using Guardian.Core.Abstractions;

namespace Guardian.Service.Intervention;

public interface IRemoteSessionControllerSelector
{
    /// <summary>The tool's dedicated controller, else the generic one.</summary>
    IRemoteSessionController Resolve(string? toolId);

    /// <summary>Kills respawns blocked by active restart locks; returns how many.</summary>
    int EnforceAllRestartLocks(DateTimeOffset? now = null);
}
