/*
 * Wraps a typed payload as a JsonElement together with the protocol version, message type, a fresh
 * GUID and a UTC timestamp. Receivers check the major version and deserialize the payload back
 * using the shared options.
 */
using System.Text.Json;

namespace Guardian.Core.Ipc;

public sealed record IpcEnvelope(
    int ProtocolMajor,
    int ProtocolMinor,
    IpcMessageType MessageType,
    Guid MessageId,
    DateTimeOffset Timestamp,
    JsonElement Payload)
{
    public static IpcEnvelope Create<T>(IpcMessageType type, T payload, JsonSerializerOptions? options = null)
    {
        options ??= IpcSerializer.Options;
        var payloadElement = JsonSerializer.SerializeToElement(payload, options);
        return new IpcEnvelope(
            IpcProtocol.Major,
            IpcProtocol.Minor,
            type,
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            payloadElement);
    }

    /// <summary>
    /// Only the major number must match, so a differing minor version still counts as compatible.
    /// </summary>
    public bool IsCompatibleMajor() => ProtocolMajor == IpcProtocol.Major;

    public T? DeserializePayload<T>(JsonSerializerOptions? options = null)
        => JsonSerializer.Deserialize<T>(Payload, options ?? IpcSerializer.Options);
}
