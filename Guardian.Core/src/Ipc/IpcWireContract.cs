/*
 * Defines the JSON messages that pass between the UI and the elevated assistant. A request pairs
 * an IpcCommand with a raw, still-undecoded payload, and the receiver reads that payload into one
 * of the shapes below. A reply is an IpcResponse whose Data is serialized from a result object
 * with IpcJson.Options, so both ends must use the same options. Most shapes default strings to
 * empty and lists to fresh instances, so an omitted property reads as empty rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Ipc;

/// <summary>
/// The wire contract between the UI and the elevated assistant.
///
/// Payloads are passed as raw <see cref="JsonElement"/> and decoded with
/// <see cref="IpcJson.Options"/>.
/// </summary>
public sealed class IpcRequest
{
    /// <summary>
    /// This is written as the enum's integer value, because IpcCommand has no string converter and
    /// IpcJson.Options adds none.
    /// </summary>
    public IpcCommand Command { get; set; }
    /// <summary>
    /// It is nullable so a request can carry no payload, and it stays as raw JSON until the command
    /// decides which shape to decode.
    /// </summary>
    public JsonElement? Payload { get; set; }
}

public sealed class IpcResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public JsonElement? Data { get; set; }

    public static IpcResponse Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// Data is built with IpcJson.Options, so result properties arrive camelCased. A null argument
    /// leaves Data null, and WhenWritingNull then drops it from the written JSON.
    /// </summary>
    public static IpcResponse Success(object? data = null) => new()
    {
        Ok = true,
        Data = data is null ? null
            : JsonSerializer.SerializeToElement(data, IpcJson.Options),
    };
}

// ---- Payload / response shapes ----

public sealed class InstallRequest
{
    public InstallSettings Settings { get; set; } = new();
    public string PartnerPassword { get; set; } = "";
}

public sealed class DomainRequest
{
    public string Domain { get; set; } = "";
}

public sealed class PartnerDomainRequest
{
    public string Domain { get; set; } = "";
    public string PartnerPassword { get; set; } = "";
}

public sealed class PartnerPasswordRequest
{
    public string PartnerPassword { get; set; } = "";
}

public sealed class BlockAppRequest
{
    public BlockedApp App { get; set; } = new();
}

public sealed class PartnerBlockedAppRequest
{
    public string Key { get; set; } = "";
    public string PartnerPassword { get; set; } = "";
}

public sealed class ListBlockedAppsResult
{
    public List<BlockedApp> Apps { get; set; } = new();
}

public sealed class SetModeRequest
{
    public GuardianMode Mode { get; set; }
}

public sealed class EmergencyUninstallRequest
{
    public string Secret { get; set; } = "";
}

public sealed class RemovalAskRequest
{
    public string? Reason { get; set; }
    /// <summary>
    /// This defaults to remove when the payload omits kind; the type itself accepts any other
    /// string.
    /// </summary>
    public string Kind { get; set; } = "remove";
}

public sealed class ClaimDeviceRequest
{
    public string UserToken { get; set; } = "";
}

public sealed class LocalPasswordRequest
{
    public string Password { get; set; } = "";
    /// <summary>
    /// This defaults to 48 when delayHours is absent; the type enforces no range, so zero or
    /// negative values are not rejected here.
    /// </summary>
    public int DelayHours { get; set; } = 48;
}

public sealed class ChangePasswordRequest
{
    public string Current { get; set; } = "";
    public string New { get; set; } = "";
}

public sealed class SetAdBlockRequest
{
    public bool Enabled { get; set; }
}

public sealed class SetYouTubeCommentsRequest
{
    public bool On { get; set; }
}

public sealed class SetSafeSearchRequest
{
    public bool Enabled { get; set; }
    public string PartnerPassword { get; set; } = "";
}

public sealed class SetNotifyRequest
{
    public NotifySettings Settings { get; set; } = new();
    public string PartnerPassword { get; set; } = "";
}

public sealed class ReportSiteRequest
{
    public string Domain { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class EnrollRelayRequest
{
    public string PartnerPassword { get; set; } = "";
    public string Label { get; set; } = "";
    public List<string> PartnerEmails { get; set; } = new();
    public string UserToken { get; set; } = "";
}

public sealed class EnrollRelayResult
{
    public bool Enrolled { get; set; }
    public string? Message { get; set; }
    public List<string> VerificationSentTo { get; set; } = new();
}

public sealed class MessageEntry
{
    public string TimestampUtc { get; set; } = "";
    public string Event { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class MessageLogResult
{
    public List<MessageEntry> Messages { get; set; } = new();
}

public sealed class IsInstalledResult
{
    public bool Installed { get; set; }
    public string? Version { get; set; }
}

public sealed class ListSitesResult
{
    public List<string> Blocked { get; set; } = new();
    public List<string> Exceptions { get; set; } = new();
}

public sealed class BoolMessageResult
{
    public bool Value { get; set; }
    public string? Message { get; set; }
}

public static class IpcJson
{
    /// <summary>
    /// Both ends share these options: names are camelCase and null properties are skipped on write.
    /// Reading stays case-sensitive by default, so PascalCase names from a peer would leave those
    /// properties at their defaults.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
