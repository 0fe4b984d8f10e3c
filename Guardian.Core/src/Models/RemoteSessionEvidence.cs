/*
 * Evidence record for one remote-session observation: tool id, session state, confidence,
 * observation time and summary are required, and optional process, partner, device, user, rule and
 * Windows session details default to null.
 */
namespace Guardian.Core.Models;

public sealed record RemoteSessionEvidence(
    string ToolId,
    RemoteSessionState State,
    double Confidence,
    DateTimeOffset ObservedAt,
    string EvidenceSummary,
    IReadOnlyList<string>? ProcessNames = null,
    string? ExecutableIdentity = null,
    string? PartnerId = null,
    string? DeviceFingerprint = null,
    string? UserSid = null,
    string? ObservationKey = null,
    string? DetectionRule = null,
    int? WindowsSessionId = null);
