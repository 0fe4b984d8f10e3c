/*
 * Controller for RemoteUtilities built on RemoteSessionControllerBase. It passes session patterns
 * from the bundle's remoteutilities entry, three fallback process names and one protected service
 * pattern kept separate from them.
 */
using Guardian.Core.Abstractions;
using Guardian.Core.Intelligence;
using Microsoft.Extensions.Logging;

namespace Guardian.Service.Intervention;

/// <summary>RemoteUtilities (RFUSClient / RUTView) session controller.</summary>
public sealed class RemoteUtilitiesController : RemoteSessionControllerBase
{
    public const string Id = "remoteutilities";

    /// <summary>
    /// If the bundle lacks a remoteutilities entry, FirstOrDefault yields null alongside the
    /// fallback names. The id literal duplicates Id and must stay equal to it.
    /// </summary>
    public RemoteUtilitiesController(
        IntelligenceBundle bundle,
        ISessionProcessOperations processes,
        RestartLockStore locks,
        ILogger<RemoteUtilitiesController> logger)
        : base(
            "remoteutilities",
            SessionPatternsFromTool(
                bundle.RemoteTools.FirstOrDefault(t => t.ToolId == "remoteutilities"),
                "rfusclient.exe", "rutview.exe", "ruagent.exe"),
            processes,
            locks,
            logger,
            protectedServicePatterns: ["rutserv.exe"])
    {
    }
}
