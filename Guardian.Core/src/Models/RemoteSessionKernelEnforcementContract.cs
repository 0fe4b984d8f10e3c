/*
 * Normalizes remote-tool identifiers into display names and API ids, cleans partner ids, builds
 * observation-key strings, and declares records for processes to intervene on and trusted helpers.
 * Two separate case-insensitive tables drive the lookups, so a tool can have a display name
 * without an API mapping; "atera", for example, reaches ApiToolId's fallback and comes back as
 * "atera". None of the helpers keep mutable state.
 */
namespace Guardian.Core.Models;

/// <summary>
/// Identifies a process by id, optional creation time and image path; hash, signer and process name
/// default to null.
/// </summary>
public sealed record InterventionTarget(
    int ProcessId,
    DateTimeOffset? CreationTime,
    string ImagePath,
    int? WindowsSessionId,
    string? FileHashSha256 = null,
    string? Signer = null,
    string? ProcessName = null);

public static class RemoteToolApiNames
{
    public const string UnknownDisplay = "Unknown remote tool";
    public const string UnknownApiId = "unknown-remote-session";

    /// <summary>
    /// Alias of the display text, and the value DisplayName returns for missing or unknown ids.
    /// </summary>
    public const string Unknown = UnknownDisplay;

    static readonly Dictionary<string, string> DisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["anydesk"] = "AnyDesk",
        ["teamviewer"] = "TeamViewer",
        ["rustdesk"] = "RustDesk",
        ["quickassist"] = "Quick Assist",
        ["quick-assist"] = "Quick Assist",
        ["screenconnect"] = "ConnectWise Control / ScreenConnect",
        ["remoteutilities"] = "Remote Utilities",
        ["ultraviewer"] = "UltraViewer",
        ["chrome-remote-desktop"] = "Chrome Remote Desktop",
        ["splashtop"] = "Splashtop",
        ["zoho-assist"] = "Zoho Assist",
        ["logmein"] = "LogMeIn / Rescue",
        ["goto-assist"] = "GoTo Assist / Resolve",
        ["gotoassist"] = "GoTo Assist / Resolve",
        ["atera"] = "Atera",
        ["dameware"] = "Dameware",
        ["supremo"] = "SupRemo",
        ["isl-online"] = "ISL Online",
        ["parsec"] = "Parsec",
        ["nomachine"] = "NoMachine",
        ["beyondtrust"] = "BeyondTrust / Bomgar",
        ["realvnc"] = "RealVNC",
        ["tightvnc"] = "TightVNC",
        ["ultravnc"] = "UltraVNC",
        ["rdp"] = "Remote Desktop",
        ["vnc"] = "VNC",
        [UnknownApiId] = UnknownDisplay,
    };

    /// <summary>
    /// Several vendor ids collapse to one API id, so "realvnc", "tightvnc" and "ultravnc" all map
    /// to "vnc".
    /// </summary>
    static readonly Dictionary<string, string> ApiIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["anydesk"] = "anydesk",
        ["teamviewer"] = "teamviewer",
        ["rustdesk"] = "rustdesk",
        ["quickassist"] = "quick-assist",
        ["quick-assist"] = "quick-assist",
        ["chrome-remote-desktop"] = "chrome-remote-desktop",
        ["splashtop"] = "splashtop",
        ["screenconnect"] = "screenconnect",
        ["logmein"] = "logmein",
        ["goto-assist"] = "gotoassist",
        ["gotoassist"] = "gotoassist",
        ["ultraviewer"] = "ultraviewer",
        ["supremo"] = "supremo",
        ["rdp"] = "rdp",
        ["realvnc"] = "vnc",
        ["tightvnc"] = "vnc",
        ["ultravnc"] = "vnc",
        ["vnc"] = "vnc",
        [UnknownApiId] = UnknownApiId,
    };

    /// <summary>
    /// Same result as DisplayName.
    /// </summary>
    public static string For(string? toolId) => DisplayName(toolId);

    public static string DisplayName(string? toolId)
    {
        // Null, whitespace or the unknown API id in any casing all give the unknown display text
        // before the table is consulted.
        if (string.IsNullOrWhiteSpace(toolId) || string.Equals(toolId, UnknownApiId, StringComparison.OrdinalIgnoreCase))
            return Unknown;

        // The lookup uses the trimmed id, and an unlisted id is returned trimmed but with its
        // casing kept, so " Parsec " gives "Parsec" and "FooTool" stays "FooTool".
        return DisplayNames.TryGetValue(toolId.Trim(), out var value) ? value : toolId.Trim();
    }

    public static string ApiToolId(string? toolId)
    {
        if (string.IsNullOrWhiteSpace(toolId))
            return UnknownApiId;

        var trimmed = toolId.Trim();
        if (ApiIds.TryGetValue(trimmed, out var apiId))
            return apiId;

        // Unmapped ids pass through lowercased only if they are at most 40 characters and contain
        // no space character: "NewTool" gives "newtool", while "My Tool" gives
        // "unknown-remote-session".
        return trimmed.Length <= 40 && !trimmed.Contains(' ')
            ? trimmed.ToLowerInvariant()
            : UnknownApiId;
    }

    public static string? RemoteId(string? partnerId)
    {
        if (string.IsNullOrWhiteSpace(partnerId))
            return null;

        var trimmed = partnerId.Trim();
        // Values starting with these prefixes in any casing are treated as having no remote id and
        // give null.
        if (trimmed.StartsWith("tcp=", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("protocol=", StringComparison.OrdinalIgnoreCase))
            return null;

        // Spaces inside the id are removed, so "123 456 789" becomes "123456789".
        var normalized = trimmed.Replace(" ", "", StringComparison.Ordinal);
        if (normalized.Length == 0)
            return null;

        // Longer ids keep only their first 100 characters.
        return normalized.Length <= 100 ? normalized : normalized[..100];
    }
}

/// <summary>
/// Each key starts with "rdp", "generic" or "known"; pairing a process id with its start ticks
/// gives different keys when a later process reuses the id with another start time.
/// </summary>
public static class RemoteSessionObservationKeys
{
    public static string ForRdpSession(int windowsSessionId) =>
        $"rdp:session:{windowsSessionId}";

    public static string ForGenericProcess(int processId, long startTicks) =>
        $"generic:pid:{processId}:{startTicks}";

    public static string ForKnownTool(
        string toolId,
        int? windowsSessionId,
        int? processId = null,
        long? startTicks = null)
    {
        // A session id wins over process details, so ForKnownTool("anydesk", 2, 100, 5) gives
        // "known:anydesk:session:2"; the tool id is inserted without normalization.
        if (windowsSessionId.HasValue)
            return $"known:{toolId}:session:{windowsSessionId.Value}";
        // Process id and start ticks are used only together; if either is missing the key holds
        // the tool id alone.
        if (processId.HasValue && startTicks.HasValue)
            return $"known:{toolId}:pid:{processId.Value}:{startTicks.Value}";

        return $"known:{toolId}";
    }
}

/// <summary>
/// Every field of a trusted helper's identity is a required string.
/// </summary>
public sealed record TrustedHelperIdentity(
    string HelperId,
    string DisplayName,
    string RemoteToolId,
    string PartnerOrDeskId,
    string CertificateSubject,
    string DeviceFingerprint,
    string GuardianIssuedIdentity);
