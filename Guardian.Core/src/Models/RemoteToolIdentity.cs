/*
 * Immutable record holding what is known about one remote tool's identity.
 */
using System;
using System.Collections.Generic;

namespace Guardian.Core.Models;

/// <summary>
/// The age, recency, session-hint and confidence parameters may be omitted; they default to null,
/// false and zero.
/// </summary>
public sealed record RemoteToolIdentity(
    string ToolId,
    string DisplayName,
    IdentityLevel IdentityLevel,
    string? Publisher,
    string? ProcessPath,
    string? ProductVersion,
    string? FileHashSha256,
    string? ServiceName,
    IReadOnlyList<string> CorroborationSignals,
    TimeSpan? ProcessAge = null,
    TimeSpan? InstallAge = null,
    bool IsRecentlyIntroduced = false,
    bool SessionEvidenceHint = false,
    double Confidence = 0);
