/*
 * Controller for TeamViewer built on RemoteSessionControllerBase. It supplies bundle-derived
 * session patterns with TeamViewer.exe as the fallback name, plus three protected service patterns
 * kept apart from the session patterns.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Intervention;

/// <summary>TeamViewer session controller with conservative service pairing.</summary>
public sealed class TeamViewerController : RemoteSessionControllerBase
{
    public const string Id = "teamviewer";

    /// <summary>
    /// The literal tool id appears twice here and must match Id and the bundle entry's ToolId.
    /// </summary>
    public TeamViewerController(
        IntelligenceBundle bundle,
        ISessionProcessOperations processes,
        RestartLockStore locks,
        ILogger<TeamViewerController> logger)
        : base(
            "teamviewer",
            SessionPatternsFromTool(bundle.RemoteTools.FirstOrDefault(t => t.ToolId == "teamviewer"), "TeamViewer.exe"),
            processes,
            locks,
            logger,
            protectedServicePatterns: ["TeamViewer_Service.exe", "tv_w32.exe", "tv_x64.exe"])
    {
    }
}
