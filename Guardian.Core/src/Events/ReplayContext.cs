using System.Text.Json.Serialization;

namespace Guardian.Core.Events;

/// <summary>
/// Identifies an event as belonging to a deterministic playback run rather than being observed
/// live. <para/>
/// The record is optional at every call site: event writers and sensors omit it entirely, which
/// is how live data is identified. <para/>
/// <see cref="ScenarioId"/> is the stable technical identifier the bundle's manifest declares.
/// <see cref="Label"/> is the human-presentable counterpart.
/// </summary>
public sealed record ReplayContext(
    string ScenarioId,
    bool IsReplay = true,
    string? Label = null)
{
    /// <summary>
    /// The label to show a human. Falls back to <see cref="ScenarioId"/> so a caller that supplied
    /// neither never produces an empty reference.
    /// </summary>
    [JsonIgnore]
    public string EffectiveLabel => string.IsNullOrWhiteSpace(Label) ? ScenarioId : Label!;
}
