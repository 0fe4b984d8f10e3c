using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#nullable enable

#pragma warning disable
// We disable all warnings since the generated code varies slightly

/// <summary> 
/// Helper methods for fixed (inline) size buffers.
/// </summary>
internal static class InlineArrayHelpers
{
    /// <summary>Returns a read-only span wrapping the first N elements of the given buffer, where N is <paramref name="length"/>.</summary>
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
    {
        // No bounds check: length must not exceed the element count TBuffer actually holds, or the
        // span reads past the buffer.
        return MemoryMarshal.CreateReadOnlySpan(
            reference: in Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)), 
            length: length);
    }

    /// <summary>Returns an unsafe mutable reference to a specified index within a given buffer.</summary>
    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
    {
        // Index is unchecked; an out-of-range value yields a reference outside the buffer.
        return ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
    }
}
