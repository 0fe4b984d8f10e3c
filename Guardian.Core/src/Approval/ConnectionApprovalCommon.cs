/*
 * Plain data types for connection approval: a record for a pending connection and a state class
 * with settable properties, where every list and the dictionary start out empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Guardian.Core.Approval;

public sealed record PendingConnectionRecord(
    string SessionKey,
    string Address,
    string ToolId,
    DateTimeOffset StartedAt,
    DateTimeOffset PendingUntil);

public sealed class ConnectionApprovalState
{
    /// <summary>
    /// SchemaVersion is not initialized from this constant, so a new state reports 0 until a caller
    /// sets it.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; set; }
    public string Mode { get; set; } = "other";
    public bool PinFallback { get; set; }
    public string? UserPinSalt { get; set; }
    public string? UserPinHash { get; set; }
    public List<ConnectionApprovalGrant> Forever { get; set; } = new();
    public List<string> Once { get; set; } = new();
    /// <summary>
    /// Keys match case-insensitively, so "Tool" and "tool" share one count.
    /// </summary>
    public Dictionary<string, int> Failures { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<BlockedAddressRecord> Blocked { get; set; } = new();
    public List<PendingConnectionRecord> Pending { get; set; } = new();
    public List<string> ClosedKeys { get; set; } = new();
    public List<CallerRule> CallersAllowed { get; set; } = new();
    public List<CallerRule> CallersBlocked { get; set; } = new();
}
