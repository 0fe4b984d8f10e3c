/*
 * Shared IPC JSON settings: camelCase names, case-insensitive reading, and enums written as
 * camelCase strings while integer values are still accepted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Ipc;

public static class IpcSerializer
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };
}
