/*
 * Turns the raw little-endian bytes of a kernel process start event into a
 * KernelProcessStartPayload. TryParse picks a byte layout by event version, and each layout moves
 * one shared offset through fixed-width reads and skips. It then reads a null-terminated UTF-16
 * image name from wherever that offset lands. A truncated process, parent or session field fails
 * the parse, but a missing or empty image name only leaves ImageName null. No layout fills
 * UserSid, and the two builders produce version 0 and version 3 byte arrays for tests.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Decoded ProcessStart/Stop metadata from an ETW TraceEvent payload.
/// </summary>
internal sealed record KernelProcessStartPayload(
    int ProcessId,
    int? ParentProcessId,
    int? SessionId,
    string? ImageName,
    string? UserSid);

internal static class KernelProcessStartPayloadParser
{
    /// <summary>
    /// Returns false with a null payload on empty input, a zero process id, a truncated fixed
    /// field, or any exception thrown while decoding.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> userData, int eventVersion, out KernelProcessStartPayload? payload)
    {
        payload = null;
        if (userData.IsEmpty)
        {
            return false;
        }

        // Any exception from the layout parsers becomes a false result instead of propagating to
        // the caller.
        try
        {
            // Versions above 3 try the version 3 layout first. If that fails, they fall back
            // through TryParseV2 to the version 1 layout, which overwrites the null payload left
            // by the failed attempt.
            return eventVersion switch
            {
                0 => TryParseV0(userData, out payload),
                1 => TryParseV1(userData, out payload),
                2 => TryParseV2(userData, out payload),
                3 => TryParseV3(userData, out payload),
                _ => TryParseV3(userData, out payload) || TryParseV2(userData, out payload)
            };
        }
        catch
        {
            payload = null;
            return false;
        }
    }

    /// <summary>
    /// Version 0 layout is a 4-byte process id, 8 skipped bytes, a 4-byte parent id, a 4-byte
    /// session id, then the image name.
    /// </summary>
    private static bool TryParseV0(ReadOnlySpan<byte> data, out KernelProcessStartPayload? payload)
    {
        var offset = 0;
        // A process id of zero is treated as a failed parse in every layout.
        if (!TryReadUInt32(data, ref offset, out var processId) || processId == 0)
        {
            payload = null;
            return false;
        }

        offset += 8;
        if (!TryReadUInt32(data, ref offset, out var parentProcessId))
        {
            payload = null;
            return false;
        }

        if (!TryReadUInt32(data, ref offset, out var sessionId))
        {
            payload = null;
            return false;
        }

        // The image name is optional. If the offset has already reached the end, this returns null
        // and the parse still succeeds.
        var imageName = TryReadUnicodeString(data, ref offset);
        // The unchecked casts keep the bit pattern, so an id of 0x80000000 becomes int.MinValue
        // instead of throwing.
        payload = new KernelProcessStartPayload(
            unchecked((int)processId),
            unchecked((int)parentProcessId),
            unchecked((int)sessionId),
            NormalizeImageName(imageName),
            null);
        return true;
    }

    /// <summary>
    /// Matches version 0 except that four more bytes are skipped after the session id, so the name
    /// is read four bytes later.
    /// </summary>
    private static bool TryParseV1(ReadOnlySpan<byte> data, out KernelProcessStartPayload? payload)
    {
        var offset = 0;
        if (!TryReadUInt32(data, ref offset, out var processId) || processId == 0)
        {
            payload = null;
            return false;
        }

        offset += 8;
        if (!TryReadUInt32(data, ref offset, out var parentProcessId) ||
            !TryReadUInt32(data, ref offset, out var sessionId))
        {
            payload = null;
            return false;
        }

        // Some v1 layouts include a 4-byte reserved field before ImageFileName.
        offset += 4;
        var imageName = TryReadUnicodeString(data, ref offset);
        payload = new KernelProcessStartPayload(
            unchecked((int)processId),
            unchecked((int)parentProcessId),
            unchecked((int)sessionId),
            NormalizeImageName(imageName),
            null);
        return true;
    }

    private static bool TryParseV2(ReadOnlySpan<byte> data, out KernelProcessStartPayload? payload)
        => TryParseV1(data, out payload);

    /// <summary>
    /// Version 3 skips two 8-byte fields after the process id and one after the parent id. It then
    /// skips three 4-byte fields and a variable-length SID before the name.
    /// </summary>
    private static bool TryParseV3(ReadOnlySpan<byte> data, out KernelProcessStartPayload? payload)
    {
        var offset = 0;
        if (!TryReadUInt32(data, ref offset, out var processId) || processId == 0)
        {
            payload = null;
            return false;
        }

        offset += 8; // UniqueProcessKey
        offset += 8; // ProcessSequenceNumber
        if (!TryReadUInt32(data, ref offset, out var parentProcessId))
        {
            payload = null;
            return false;
        }

        offset += 8; // ParentUniqueProcessKey
        if (!TryReadUInt32(data, ref offset, out var sessionId))
        {
            payload = null;
            return false;
        }

        offset += 4; // ExitStatus
        offset += 4; // DirectoryTableBase
        offset += 4; // Flags

        // The SID has no fixed size, so the name offset is found only by reading its sub-authority
        // count.
        if (!TrySkipSid(data, ref offset))
        {
            payload = null;
            return false;
        }

        var imageName = TryReadUnicodeString(data, ref offset);
        payload = new KernelProcessStartPayload(
            unchecked((int)processId),
            unchecked((int)parentProcessId),
            unchecked((int)sessionId),
            NormalizeImageName(imageName),
            null);
        return true;
    }

    /// <summary>
    /// Advances offset by 4 only on success. On failure offset is unchanged and value is 0.
    /// </summary>
    private static bool TryReadUInt32(ReadOnlySpan<byte> data, ref int offset, out uint value)
    {
        if (offset + 4 > data.Length)
        {
            value = 0;
            return false;
        }

        value = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        return true;
    }

    /// <summary>
    /// Reads the count from the second byte at offset and skips 8 + 4 × count bytes. It fails if
    /// fewer than 8 bytes remain or the full length runs past the end. With BuildV3PayloadForTests
    /// that byte is 1, so 12 bytes are skipped: the two token bytes, the six SID bytes and the
    /// four-byte attributes.
    /// </summary>
    private static bool TrySkipSid(ReadOnlySpan<byte> data, ref int offset)
    {
        if (offset + 8 > data.Length)
        {
            return false;
        }

        var subAuthorityCount = data[offset + 1];
        var sidLength = 8 + (4 * subAuthorityCount);
        if (offset + sidLength > data.Length)
        {
            return false;
        }

        offset += sidLength;
        return true;
    }

    /// <summary>
    /// Scans in two-byte steps for a 0x0000 code unit, decodes the bytes before it as UTF-16LE, and
    /// moves offset past the terminator.
    /// </summary>
    private static string? TryReadUnicodeString(ReadOnlySpan<byte> data, ref int offset)
    {
        if (offset >= data.Length)
        {
            return null;
        }

        var start = offset;
        while (offset + 1 < data.Length)
        {
            if (data[offset] == 0 && data[offset + 1] == 0)
            {
                // A terminator right at the start still gets consumed, but the result is null
                // rather than an empty string.
                var length = offset - start;
                offset += 2;
                if (length <= 0)
                {
                    return null;
                }
                return Encoding.Unicode.GetString(data.Slice(start, length));
            }
            offset += 2;
        }

        // Tolerate missing terminator.
        var remaining = data.Length - start;
        // With no terminator, the rest of the buffer is decoded only if its length is even. An odd
        // remainder, such as 5 bytes, returns null.
        if (remaining <= 0 || (remaining % 2) != 0)
        {
            return null;
        }

        offset = data.Length;
        return Encoding.Unicode.GetString(data.Slice(start, remaining));
    }

    /// <summary>
    /// Whitespace-only names become null and all others are trimmed, so callers never see a blank
    /// name.
    /// </summary>
    private static string? NormalizeImageName(string? image)
    {
        if (string.IsNullOrWhiteSpace(image))
        {
            return null;
        }

        return image.Trim();
    }

    /// <summary>
    /// BinaryWriter writes little-endian, matching the parser. createTimeFileTime fills the 8 bytes
    /// TryParseV0 skips, and the name ends with a UTF-16 null.
    /// </summary>
    internal static byte[] BuildV0PayloadForTests(
        uint processId,
        uint parentProcessId,
        uint sessionId,
        string imageName,
        long createTimeFileTime = 0)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(processId);
        bw.Write(createTimeFileTime);
        bw.Write(parentProcessId);
        bw.Write(sessionId);
        bw.Write(Encoding.Unicode.GetBytes(imageName + "\0"));
        return ms.ToArray();
    }

    /// <summary>
    /// The two 8-byte values after the process id and the one after the parent id fill exactly the
    /// gaps TryParseV3 skips.
    /// </summary>
    internal static byte[] BuildV3PayloadForTests(
        uint processId,
        uint parentProcessId,
        uint sessionId,
        string imageName,
        long createTimeFileTime = 0,
        ulong processSequenceNumber = 1,
        ulong parentProcessSequenceNumber = 1)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(processId);
        bw.Write(processSequenceNumber);
        bw.Write(createTimeFileTime);
        bw.Write(parentProcessId);
        bw.Write(parentProcessSequenceNumber);
        bw.Write(sessionId);
        bw.Write(0u); // ExitStatus
        bw.Write(0u); // DirectoryTableBase
        bw.Write(0u); // Flags
        bw.Write((byte)1); // TokenIntegrityLevel
        bw.Write((byte)1); // TokenElevationType
        // SID (S-1-5-18)
        bw.Write(new byte[] { 0, 0, 0, 0, 0, 16 });
        bw.Write(8192u); // Attributes
        bw.Write(Encoding.Unicode.GetBytes(imageName + "\0"));
        return ms.ToArray();
    }
}
