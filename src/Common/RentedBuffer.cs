using System;
using System.Buffers;

namespace ElviLor.Enc.Common;

/// <summary>
/// Bytes written into a pooled array; disposing hands the array back to the pool.
/// </summary>
public interface IReadOnlyRentedBuffer<T> : IDisposable
{
    /// <summary>The written part of the buffer; not valid after Dispose.</summary>
    ReadOnlyMemory<T> WrittenMemory { get; }
}

public static class RentedBuffer
{
    /// <summary>A buffer with nothing written, safe to dispose any number of times.</summary>
    public static IReadOnlyRentedBuffer<byte> Empty { get; } = new EmptyBuffer();

    /// <summary>
    /// Rents at least <paramref name="size"/> elements; the buffer grows past that when written to.
    /// With <paramref name="clearOnReturn"/> the array is cleared when it goes back to the pool.
    /// </summary>
    public static RentedBuffer<T> Create<T>(int size, bool clearOnReturn = false) => new(size, clearOnReturn);

    private sealed class EmptyBuffer : IReadOnlyRentedBuffer<byte>
    {
        public ReadOnlyMemory<byte> WrittenMemory => ReadOnlyMemory<byte>.Empty;
        public void Dispose() { }
    }
}

/// <summary>
/// A growable <see cref="IBufferWriter{T}"/> over an array rented from <see cref="ArrayPool{T}.Shared"/>.
/// </summary>
public sealed class RentedBuffer<T> : DisposableBase, IBufferWriter<T>, IReadOnlyRentedBuffer<T>
{
    private readonly bool clearOnReturn;
    private T[] array;
    private int written;

    internal RentedBuffer(int size, bool clearOnReturn)
    {
        this.clearOnReturn = clearOnReturn;
        array = ArrayPool<T>.Shared.Rent(Math.Max(size, 1));
    }

    public ReadOnlyMemory<T> WrittenMemory => array.AsMemory(0, written);

    public void Advance(int count)
    {
        if (count < 0 || written + count > array.Length) throw new ArgumentOutOfRangeException(nameof(count));
        written += count;
    }

    public Memory<T> GetMemory(int sizeHint = 0) => Ensure(sizeHint).AsMemory(written);

    public Span<T> GetSpan(int sizeHint = 0) => Ensure(sizeHint).AsSpan(written);

    /// <summary>Swaps in an array at least twice as large when fewer than <paramref name="sizeHint"/> (at least 1) elements are free.</summary>
    private T[] Ensure(int sizeHint)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        sizeHint = Math.Max(sizeHint, 1);
        if (array.Length - written < sizeHint)
        {
            var larger = ArrayPool<T>.Shared.Rent(Math.Max(array.Length * 2, written + sizeHint));
            array.AsSpan(0, written).CopyTo(larger);
            ArrayPool<T>.Shared.Return(array, clearOnReturn);
            array = larger;
        }
        return array;
    }

    protected override void DisposeManagedResources()
    {
        ArrayPool<T>.Shared.Return(array, clearOnReturn);
        array = [];
        written = 0;
    }
}
