/*
 * Controller for AnyDesk built entirely on RemoteSessionControllerBase. It supplies the tool id,
 * session name patterns drawn from the intelligence bundle with a fallback name, and shared
 * process and lock services. Unlike the sibling controllers, it passes no protected service
 * patterns.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Intervention;

/// <summary>AnyDesk session controller. AnyDesk does not require a paired background service process by default.</summary>
public sealed class AnyDeskController : RemoteSessionControllerBase
{
    public const string Id = "anydesk";

    /// <summary>
    /// FirstOrDefault yields null when the bundle has no anydesk entry. SessionPatternsFromTool
    /// also receives AnyDesk.exe. The id literal is repeated here, so it must stay equal to Id.
    /// </summary>
    public AnyDeskController(
        IntelligenceBundle bundle,
        ISessionProcessOperations processes,
        RestartLockStore locks,
        ILogger<AnyDeskController> logger)
        : base(
            "anydesk",
            SessionPatternsFromTool(bundle.RemoteTools.FirstOrDefault(t => t.ToolId == "anydesk"), "AnyDesk.exe"),
            processes,
            locks,
            logger)
    {
    }
}
