using System.Buffers;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
#if GUARDIAN_TOOL_IPC_CLIENT
using Guardian.Core.Logging;
#endif

namespace Guardian.Core.Ipc;

/// <summary>
/// Optional members take their declared defaults when the service omits them. For example, a
/// missing ProtectionEnabled reads as true and a missing PcsAllowed as null.
/// </summary>
public sealed record DeviceLinkStatusPayload(
    bool Linked,
    string LinkCode,
    string DeviceId,
    string AccountName,
    string AccountEmail,
    string Plan,
    string UpdateVersion,
    string? Message = null,
    bool CheckedOnline = false,
    int? PcsAllowed = null,
    bool ProtectionEnabled = true,
    string? InstallId = null,
    string? AccountPhone = null);

/// <summary>Result of a tool asking the Service to add its host to the allowlist.</summary>
public sealed record ConnectionApprovalAck(bool Ok, string Status, string? Message = null)
{
    /// <summary>
    /// Expected values of Status. Other strings are passed through unchanged.
    /// </summary>
    public const string StatusGranted = "granted";
    public const string StatusBlocked = "blocked";
}

/// <summary>Pending connection entry returned by GetPendingConnections.</summary>
public sealed record PendingConnectionPayload(string Address, string ToolId, DateTimeOffset PendingUntil);

/// <summary>Blocked address entry returned by GetBlockedAddresses.</summary>
public sealed record BlockedAddressPayload(string Address, int Failures, DateTimeOffset BlockedAt);

// The static helper below is left out of the build: no caller or server exists for its commands, and
// its five pipe types (GuardianIpc, GuardianIpcMessage/Response/Commands, FallbackLogger) are in no file.
#if GUARDIAN_TOOL_IPC_CLIENT
/// <summary>
/// Client-side helper for talking to the Guardian Connection Guardian Service. Keeps tool UI code
/// from dealing with pipe plumbing. Failures are non-fatal: a tool that cannot reach the
/// service falls back to running without integration.
/// </summary>
public static class IpcClient
{
    /// <summary>
    /// Sends the InstallBackup command with the tool id and app data root. The raw response is
    /// handed back so the caller can inspect Ok, Message and PayloadJson.
    /// </summary>
    public static async Task<GuardianIpcResponse?> TrySendInstallBackupAsync(
        string toolId,
        string appDataRoot,
        CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new
        {
            ToolId = toolId,
            AppDataRoot = appDataRoot
        });

        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            // Connect and read each get their own 2-second budget. Together with the write, an
            // unreachable or slow service can hold the caller for about 4 seconds before null is
            // returned.
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.InstallBackup,
                PayloadJson = payload
            };

            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            return await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch (TimeoutException ex)
        {
            FallbackLogger.Warn("IpcClient", $"install backup request to {GuardianIpc.PipeName} timed out", null, ex);
        }
        catch (IOException ex)
        {
            FallbackLogger.Warn("IpcClient", $"install backup request to {GuardianIpc.PipeName} failed", null, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            FallbackLogger.Warn("IpcClient", $"install backup request to {GuardianIpc.PipeName} unauthorized", null, ex);
        }

        return null;
    }

    public static async Task<DeviceLinkStatusPayload?> TryGetDeviceStatusAsync(CancellationToken cancellationToken)
    {
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage { Command = GuardianIpcCommands.GetDeviceStatus };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            // Both a refused request and an empty payload yield null, the same result as an
            // unreachable service. Callers therefore cannot tell these cases apart.
            if (response?.Ok != true || string.IsNullOrWhiteSpace(response.PayloadJson))
            {
                return null;
            }
            // Deserialization uses default options, so JSON property names must match the record
            // member names exactly. A payload of "null" also yields null.
            return JsonSerializer.Deserialize<DeviceLinkStatusPayload>(response.PayloadJson);
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"device status request to {GuardianIpc.PipeName} failed", null, ex);
        }

        return null;
    }

    public static async Task<bool> TrySetDeviceLinkAsync(string linkCode, CancellationToken cancellationToken)
    {
        // The message is discarded. Callers that need the reason for a failure use the detailed
        // overload.
        var (ok, _) = await TrySetDeviceLinkDetailedAsync(linkCode, cancellationToken);
        return ok;
    }

    /// <summary>
    /// Same as <see cref="TrySetDeviceLinkAsync"/> but returns the ACK message so a
    /// tool can distinguish a service-side registration conflict (e.g. 403 account_mismatch)
    /// from a transient transport error and surface the real reason to the user.
    /// </summary>
    public static async Task<(bool Ok, string? Message)> TrySetDeviceLinkDetailedAsync(string linkCode, CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new { LinkCode = linkCode });
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.SetDeviceLink,
                PayloadJson = payload
            };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            // With no response, both fields are empty. Otherwise Message is passed through as-is
            // and may be set even when Ok is true.
            return response is null ? (false, null) : (response.Ok, response.Message);
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"set device link request to {GuardianIpc.PipeName} failed", null, ex);
        }

        // Any exception, cancellation included, lands here as (false, null), which is the same as
        // receiving no response.
        return (false, null);
    }

    /// <summary>
    /// A null message is serialized as a JSON null, not omitted.
    /// </summary>
    public static async Task<bool> TryReportInstallStateAsync(string toolId, string state, string? message, CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new { ToolId = toolId, State = state, Message = message });
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.ReportInstallState,
                PayloadJson = payload
            };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            // False covers a service refusal, an empty response and an unreachable service alike.
            return response?.Ok == true;
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"install state report to {GuardianIpc.PipeName} failed", null, ex);
        }

        return false;
    }

    /// <summary>
    /// Nullable version and install date are sent as JSON nulls. Executable candidates are sent in
    /// the caller's order.
    /// </summary>
    public static async Task<GuardianIpcResponse?> TrySendProfileUpsertAsync(
        string toolId,
        string displayName,
        string identifier,
        string? version,
        string? installDate,
        IReadOnlyList<string> executableCandidates,
        CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new
        {
            ToolId = toolId,
            DisplayName = displayName,
            Identifier = identifier,
            Version = version,
            InstallDate = installDate,
            ExecutableCandidates = executableCandidates
        });

        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.ProfileUpsert,
                PayloadJson = payload
            };

            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            // The response is returned unexamined, so a reply with Ok set to false still comes
            // back non-null.
            return await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"profile upsert to {GuardianIpc.PipeName} failed", null, ex);
        }

        return null;
    }

    public static async Task<bool> TrySendProfileRemoveAsync(string toolId, CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new { ToolId = toolId });

        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.ProfileRemove,
                PayloadJson = payload
            };

            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            // Only an explicit Ok counts as success.
            return response?.Ok == true;
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"profile remove to {GuardianIpc.PipeName} failed", null, ex);
        }

        return false;
    }

    /// <summary>
    /// Sends a bare command with no payload. The string is passed through unchecked, so an unknown
    /// command depends entirely on how the service answers it.
    /// </summary>
    public static async Task<GuardianIpcResponse?> TrySendCommandAsync(string command, CancellationToken cancellationToken)
    {
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage { Command = command };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            return await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch (Exception ex)
        {
            // The command text is written into the warning as-is.
            FallbackLogger.Warn("IpcClient", $"command {command} to {GuardianIpc.PipeName} failed", null, ex);
        }

        return null;
    }

    /// <summary>
    /// Returns the service's last 500-line rolling log tail, or null when the service is
    /// unreachable or did not return a parseable payload. Callers may treat this as a
    /// read-only diagnostics helper — it never mutates protection state.
    /// </summary>
    public static async Task<GuardianIpcResponse?> TryGetServiceLogAsync(CancellationToken cancellationToken)
    {
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage { Command = GuardianIpcCommands.GetServiceLog };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            // The response is returned whatever its Ok flag, so callers must check Ok and
            // PayloadJson themselves.
            return await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"service log request to {GuardianIpc.PipeName} failed", null, ex);
        }

        return null;
    }

    /// <summary>
    /// Returns the raw response. Status values such as granted or blocked are left to the caller to
    /// read.
    /// </summary>
    public static async Task<GuardianIpcResponse?> TrySendAllowHostAsync(
        string host,
        string toolId,
        CancellationToken cancellationToken)
    {
        string payload = JsonSerializer.Serialize(new { Host = host, ToolId = toolId });
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.AllowHost,
                PayloadJson = payload
            };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            return await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch (Exception ex)
        {
            // The host name appears in the warning text.
            FallbackLogger.Warn("IpcClient", $"allow host {host} request to {GuardianIpc.PipeName} failed", null, ex);
        }

        return null;
    }

    /// <summary>
    /// Requests that the service permanently whitelists the supplied token files for the
    /// caller's tool. The service verifies each file exists on disk and is a descendant
    /// of the tool's install root before persisting, and forces OwnerKind="token". The
    /// response payload contains the resulting allowance record so the client can render
    /// the supplementary review UI text without an additional round trip.
    /// </summary>
    public static async Task<IpcClientTokenAllowanceResult> TryAllowTokenListAsync(
        string toolId,
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken)
    {
        // A null list is sent as an empty JSON array, never as null.
        var safePaths = paths ?? Array.Empty<string>();
        // OwnerKind and Reason are fixed here, so every caller sends the same values.
        string payload = JsonSerializer.Serialize(new
        {
            ToolId = toolId,
            Paths = safePaths,
            OwnerKind = "token",
            Reason = "User approved during install-time token scan"
        });

        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.AllowTokenList,
                PayloadJson = payload
            };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            var response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            if (response is null)
            {
                return new IpcClientTokenAllowanceResult(false, Array.Empty<IpcClientTokenAllowance>(),
                    "Service did not respond within the expected window.");
            }

            var allowances = new List<IpcClientTokenAllowance>();
            if (!string.IsNullOrWhiteSpace(response.PayloadJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(response.PayloadJson);
                    var root = doc.RootElement;
                    // TryGetProperty matches names case-sensitively, so the response must use
                    // camelCase keys ("allowances", "path", "hash", "sizeBytes", "toolId"). The
                    // request, by contrast, is serialized with PascalCase names.
                    if (root.TryGetProperty("allowances", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var element in arr.EnumerateArray())
                        {
                            string allowancePath = element.TryGetProperty("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.String
                                ? pathEl.GetString() ?? string.Empty
                                : string.Empty;
                            string allowanceHash = element.TryGetProperty("hash", out var hashEl) && hashEl.ValueKind == JsonValueKind.String
                                ? hashEl.GetString() ?? string.Empty
                                : string.Empty;
                            ulong allowanceSize = 0UL;
                            if (element.TryGetProperty("sizeBytes", out var sizeEl) && sizeEl.ValueKind == JsonValueKind.Number)
                            {
                                // A negative size fails TryGetUInt64 and is reinterpreted bit for
                                // bit, so -1 becomes 18,446,744,073,709,551,615. A fractional size
                                // makes GetInt64 throw, which the catch below handles. That stops
                                // the loop but keeps the allowances already collected.
                                allowanceSize = sizeEl.TryGetUInt64(out var unsignedSize)
                                    ? unsignedSize
                                    : unchecked((ulong)sizeEl.GetInt64());
                            }
                            string allowanceToolId = element.TryGetProperty("toolId", out var toolEl) && toolEl.ValueKind == JsonValueKind.String
                                ? toolEl.GetString() ?? string.Empty
                                : string.Empty;
                            // Entries missing a path or hash are dropped silently. An entry with
                            // no toolId is kept with an empty string, and one with no size is kept
                            // with 0.
                            if (!string.IsNullOrWhiteSpace(allowancePath) && !string.IsNullOrWhiteSpace(allowanceHash))
                            {
                                allowances.Add(new IpcClientTokenAllowance(allowancePath, allowanceHash, allowanceSize, allowanceToolId));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    FallbackLogger.Warn("IpcClient", "allow token list response payload could not be parsed", null, ex);
                }
            }

            // Ok comes from the service flag alone, so Ok can be true while Allowances is empty.
            return new IpcClientTokenAllowanceResult(response.Ok, allowances, response.Message);
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"allow token list to {GuardianIpc.PipeName} failed", null, ex);
            // Unlike the other helpers, this one never returns null. Transport failures become a
            // failed result whose Message is the exception text.
            return new IpcClientTokenAllowanceResult(false, Array.Empty<IpcClientTokenAllowance>(), ex.Message);
        }
    }

    /// <summary>
    /// Requests the list of currently-pending connection-guard decisions from the service.
    /// </summary>
    public static async Task<IReadOnlyList<PendingConnectionPayload>> TryGetPendingConnectionsAsync(
        CancellationToken cancellationToken)
    {
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage { Command = GuardianIpcCommands.GetPendingConnections };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            // Refusals, empty payloads and failures all yield an empty list, never null.
            if (response?.Ok != true || string.IsNullOrWhiteSpace(response.PayloadJson))
            {
                return Array.Empty<PendingConnectionPayload>();
            }
            // A payload of "null" deserializes to null and is replaced by an empty array.
            return JsonSerializer.Deserialize<PendingConnectionPayload[]>(response.PayloadJson)
                ?? Array.Empty<PendingConnectionPayload>();
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"get pending connections to {GuardianIpc.PipeName} failed", null, ex);
        }

        return Array.Empty<PendingConnectionPayload>();
    }

    /// <summary>
    /// Asks the service to drop <paramref name="address"/> from the pending-connections list
    /// without adding it to the allowlist, so the next connection attempt re-prompts the user.
    /// </summary>
    public static async Task<bool> TryRetryPendingConnectionAsync(string address, CancellationToken cancellationToken)
    {
        // The address is sent exactly as given, and any matching against the pending list is up to
        // the service.
        string payload = JsonSerializer.Serialize(new { Address = address });
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.RetryPendingConnection,
                PayloadJson = payload
            };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            // False covers both an address the service refused and a transport failure.
            return response?.Ok == true;
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"retry pending connection to {GuardianIpc.PipeName} failed", null, ex);
        }

        return false;
    }

    /// <summary>
    /// Requests the current set of blocked addresses from the service.
    /// </summary>
    public static async Task<IReadOnlyList<BlockedAddressPayload>> TryGetBlockedAddressesAsync(
        CancellationToken cancellationToken)
    {
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage { Command = GuardianIpcCommands.GetBlockedAddresses };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            if (response?.Ok != true || string.IsNullOrWhiteSpace(response.PayloadJson))
            {
                return Array.Empty<BlockedAddressPayload>();
            }
            // Default options apply here too, so the JSON names must match Address, Failures and
            // BlockedAt exactly.
            return JsonSerializer.Deserialize<BlockedAddressPayload[]>(response.PayloadJson)
                ?? Array.Empty<BlockedAddressPayload>();
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"get blocked addresses to {GuardianIpc.PipeName} failed", null, ex);
        }

        return Array.Empty<BlockedAddressPayload>();
    }

    /// <summary>
    /// Tells the service to remove <paramref name="address"/> from the blocked set so the tool
    /// can retry. The service decides when to actually retry calling Allow.
    /// </summary>
    public static async Task<bool> TryRetryBlockedAddressAsync(string address, CancellationToken cancellationToken)
    {
        // Only the address is sent. The tool identity is not part of this payload.
        string payload = JsonSerializer.Serialize(new { Address = address });
        using NamedPipeClientStream stream = GuardianIpc.CreateClientStream();
        try
        {
            await stream.ConnectAsync((int)TimeSpan.FromSeconds(2).TotalMilliseconds, cancellationToken);
            var request = new GuardianIpcMessage
            {
                Command = GuardianIpcCommands.RetryBlocked,
                PayloadJson = payload
            };
            await GuardianIpc.WriteMessageAsync(stream, request, cancellationToken);
            GuardianIpcResponse? response = await GuardianIpc.ReadResponseAsync(stream, TimeSpan.FromSeconds(2), cancellationToken);
            return response?.Ok == true;
        }
        catch (Exception ex)
        {
            FallbackLogger.Warn("IpcClient", $"retry blocked address to {GuardianIpc.PipeName} failed", null, ex);
        }

        return false;
    }
}
#endif

/// <summary>One row in the per-tool token whitelist as observed by the client.</summary>
public sealed record IpcClientTokenAllowance(string Path, string Hash, ulong SizeBytes, string ToolId);

/// <summary>Result envelope for TryAllowTokenListAsync — Ok mirrors the service-side flag.</summary>
public sealed record IpcClientTokenAllowanceResult(
    bool Ok,
    IReadOnlyList<IpcClientTokenAllowance> Allowances,
    string? Message)
{
    /// <summary>
    /// The sum is clamped rather than cast directly, so a total above int.MaxValue reports
    /// 2,147,483,647. For example, two allowances of 1,610,612,736 bytes add up to 3,221,225,472,
    /// which returns 2,147,483,647.
    /// </summary>
    public int TotalSizeBytes()
    {
        ulong total = 0UL;
        foreach (var item in Allowances)
        {
            total += item.SizeBytes;
        }
        return total > int.MaxValue ? int.MaxValue : (int)total;
    }
}
