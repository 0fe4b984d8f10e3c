/*
 * Describes one security observation: an identifier, event type, occurrence and observation times,
 * source and confidence, plus optional process, user, file, signer and metadata details that
 * default to null.
 */
namespace Guardian.Core.Events;

public sealed record SecurityEvent(
    Guid EventId,
    string EventType,
    DateTimeOffset OccurredAt,
    DateTimeOffset ObservedAt,
    string Source,
    double Confidence,
    int? ProcessId = null,
    int? ParentProcessId = null,
    int? WindowsSessionId = null,
    string? UserSid = null,
    string? ExecutablePath = null,
    string? CommandLine = null,
    string? ToolId = null,
    string? FileHash = null,
    string? Signer = null,
    string? IntegrityLevel = null,
    string? SensorCorrelationKey = null,
    IReadOnlyDictionary<string, string>? Metadata = null);
