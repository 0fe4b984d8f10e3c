/*
 * Defines a directed, scored link between two security events and the fixed set of relation-type
 * names such a link may carry, with a membership check against that set.
 */
namespace Guardian.Core.Events;

/// <summary>Canonical relationship edge between two security events.</summary>
public sealed record EventLink(
    Guid LinkId,
    Guid FromEventId,
    Guid ToEventId,
    string RelationType,
    double Confidence,
    DateTimeOffset CreatedAt,
    string Source,
    string? CorrelationVersion);

/// <summary>Known link relation types.</summary>
public static class EventLinkRelationTypes
{
    public const string ParentProcess = "ParentProcess";

    public const string SameWindowsSession = "SameWindowsSession";
    public const string SameRemoteSession = "SameRemoteSession";
    public const string CreatedFile = "CreatedFile";
    public const string ExecutedFile = "ExecutedFile";
    public const string InstalledBy = "InstalledBy";
    public const string CausallyAssociated = "CausallyAssociated";
    public const string PersistenceFor = "PersistenceFor";
    public const string Enriches = "Enriches";

    /// <summary>
    /// Lists each constant above once, in declaration order; a new relation type added only as a
    /// constant is still rejected by IsKnown.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        ParentProcess,
        SameWindowsSession,
        SameRemoteSession,
        CreatedFile,
        ExecutedFile,
        InstalledBy,
        CausallyAssociated,
        PersistenceFor,
        Enriches,
    ];

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "parentProcess" is not known.
    /// </summary>
    public static bool IsKnown(string relationType)
        => All.Contains(relationType, StringComparer.Ordinal);
}
