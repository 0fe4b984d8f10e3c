/*
 * Data model for an intelligence bundle read with System.Text.Json. It holds version numbers and
 * the generation time, remote tool definitions, domain categories, alert indicators, risk settings
 * and string feature flags. Every collection defaults to empty and Risk defaults to a new
 * RiskConfiguration, so a bundle that leaves them out still yields usable values. AlertIndicators
 * is handled by AlertIndicatorsJsonConverter, so it accepts that converter's JSON shapes and is
 * written back as a flat array.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Intelligence;

/// <summary>
/// Versioned, cacheable detection metadata sourced outside the executable.
/// </summary>
public sealed class IntelligenceBundle
{
    public int BundleVersion { get; init; }
    /// <summary>
    /// Set to 1 when the JSON leaves it out.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public DateTimeOffset GeneratedAt { get; init; }
    public int? BaseBundleVersion { get; init; }
    public IReadOnlyList<RemoteToolDefinition> RemoteTools { get; init; } = Array.Empty<RemoteToolDefinition>();
    public IReadOnlyList<DomainCategoryEntry> DomainCategories { get; init; } = Array.Empty<DomainCategoryEntry>();
    [JsonConverter(typeof(AlertIndicatorsJsonConverter))]
    public IReadOnlyList<AlertIndicator> AlertIndicators { get; init; } = Array.Empty<AlertIndicator>();
    public RiskConfiguration Risk { get; init; } = new();
    public IReadOnlyDictionary<string, string> FeatureFlags { get; init; } = new Dictionary<string, string>();
}

public sealed class RemoteToolDefinition
{
    /// <summary>
    /// Because ToolId and DisplayName are required, System.Text.Json rejects a tool entry that
    /// lacks either of them.
    /// </summary>
    public required string ToolId { get; init; }
    public required string DisplayName { get; init; }
    public IReadOnlyList<string> ProcessNamePatterns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PublisherIdentities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ServiceNames { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> InstallationPathHints { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SessionProcessHints { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> KnownFileHashes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// When the JSON leaves the weights out, they default to 10 when idle and 80 during a session.
    /// </summary>
    public int IdleRiskWeight { get; init; } = 10;
    public int SessionRiskWeight { get; init; } = 80;
}

public sealed class DomainCategoryEntry
{
    public required string HostPattern { get; init; }
    public required string Category { get; init; }
}

public sealed class AlertIndicator
{
    /// <summary>
    /// Type and Value default to empty strings, and AlertIndicatorMatcher treats a blank type or
    /// value as never matching.
    /// </summary>
    public string Type { get; init; } = "";
    public string Value { get; init; } = "";
    public string? Label { get; init; }
    public string? Notes { get; init; }
}

public sealed class RiskConfiguration
{
    /// <summary>
    /// Each default here applies only when the bundle leaves the setting out.
    /// </summary>
    public int MinimumSessionStateForCritical { get; init; } = 3;
    public IReadOnlyList<string> FinancialCategories { get; init; } = ["Banking", "Crypto", "Payment", "GiftCard", "Financial"];
    public TimeSpan SignalCorrelationWindow { get; init; } = TimeSpan.FromMinutes(15);
}
