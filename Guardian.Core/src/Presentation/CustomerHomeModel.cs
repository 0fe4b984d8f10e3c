/*
 * Immutable records for a customer home screen: the home model pairs a status with text labels, an
 * organisation-managed flag and read-only lists of capability tiles and orb health items.
 */
namespace Guardian.Core.Presentation;

/// <summary>
/// AttentionDetail is null unless the caller supplies it.
/// </summary>
public sealed record CustomerCapabilityTile(
    string Id,
    string Title,
    CapabilityHealthLabel Health,
    string HealthText,
    string? AttentionDetail = null);

public sealed record CustomerOrbHealthItem(
    string Label,
    bool Healthy,
    string StatusText);

public sealed record CustomerHomeModel(
    CustomerProtectionStatus Status,
    string Headline,
    string SupportingLine,
    string StatusPill,
    string NoActionNeededLabel,
    IReadOnlyList<CustomerCapabilityTile> CapabilityTiles,
    string ContactSectionLabel,
    string ContactName,
    string ContactStatusLabel,
    bool IsOrgManaged,
    IReadOnlyList<CustomerOrbHealthItem> OrbHealth);
