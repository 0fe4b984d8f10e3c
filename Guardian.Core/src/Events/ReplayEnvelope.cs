namespace Guardian.Core.Events;

/// <summary>
/// Passive ingest envelope for deterministic replay. No live telemetry capture.
/// </summary>
public sealed record ReplayEnvelope(
    string ScenarioId,
    SecurityEvent SecurityEvent,
    bool IsReplay = true,
    string? ReplayContext = null)
{
    /// <summary>
    /// A null or blank ReplayContext falls back to ScenarioId.
    /// </summary>
    public string EffectiveReplayContext =>
        !string.IsNullOrWhiteSpace(ReplayContext) ? ReplayContext! : ScenarioId;
}
