using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;

namespace Guardian.Core.Ipc;

/// <summary>
/// One frame is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON, at most
/// <see cref="MaxFrameBytes"/>. Read returns null when the peer closed before a frame began.
/// </summary>
public static class IpcFraming
{
    public const int MaxFrameBytes = 64 * 1024;

    public static async Task<string?> ReadUtf8Async(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        if (read == 0)
        {
            return null;
        }

        if (read < 4)
        {
            throw new InvalidDataException("Truncated IPC frame header.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 1 || length > MaxFrameBytes)
        {
            throw new InvalidDataException("Invalid IPC frame length.");
        }

        var body = new byte[length];
        if (await stream.ReadAtLeastAsync(body, length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false) < length)
        {
            throw new InvalidDataException("Truncated IPC frame.");
        }

        return Encoding.UTF8.GetString(body);
    }

    public static async Task WriteUtf8Async(Stream stream, string json, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes(json);
        if (body.Length < 1 || body.Length > MaxFrameBytes)
        {
            throw new InvalidDataException("IPC frame too large.");
        }

        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Caps concurrent pipe connections per key (the client's user SID).</summary>
public sealed class PipeConnectionLimiter(int maxPerKey)
{
    private readonly ConcurrentDictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);

    public bool TryAcquire(string key)
    {
        while (true)
        {
            var current = _counts.GetOrAdd(key, 0);
            if (current >= maxPerKey)
            {
                return false;
            }

            if (_counts.TryUpdate(key, current + 1, current))
            {
                return true;
            }
        }
    }

    public void Release(string key)
    {
        while (_counts.TryGetValue(key, out var current) && current > 0)
        {
            if (_counts.TryUpdate(key, current - 1, current))
            {
                return;
            }
        }
    }
}
