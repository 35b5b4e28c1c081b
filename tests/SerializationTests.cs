/*
 * Round-trip tests for CdrSerializer across XCDR1, XCDR2 and both byte orders, and for the fixed
 * layout of DdsBinarySerializer. In that layout, bounded strings and sequences take full-size
 * slots, and MarshalAs sizes fix inline text and arrays. Members are padded to their natural
 * alignment, capped by the constructor's align value, and big-endian output puts the most
 * significant byte first. Each test encodes a sample, checks that SizeOf predicts the written
 * length, and decodes the bytes back for a strict equivalence check. The classes declared first
 * are the sample shapes these tests lay out.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using ElviLor.Enc.Common;
using Omg.Types;
using Rti.Types;

namespace ElviLor.Enc.Net.Tests;

public enum Shade { Red, Green, Blue }

public class CdrInner
{
    public short Level { get; set; }
    public string Label { get; set; } = "";
}

public class CdrSample
{
    public int Count { get; set; }
    public double Ratio { get; set; }
    public Shade Shade { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// Bound(8) limits Tag to eight bytes. The sample's "short" fits, so it must round-trip
    /// unchanged.
    /// </summary>
    [Bound(8)] public string Tag { get; set; } = "";
    public ISequence<int> Values { get; set; } = new Sequence<int>();
    public long[] Fixed { get; set; } = new long[3];
    public CdrInner Inner { get; set; } = new();
}

public struct DdsPoint
{
    public int X;
    public int Y;
}

public class DdsBody
{
    /// <summary>
    /// ByValTStr with SizeConst 8 gives Code an inline 8-byte slot, and ByValArray gives Triple
    /// exactly three ints. These are the 8 and 12 bytes of Body's size in the round-trip test.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string Code = "";
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public int[] Triple = new int[3];
    [Bound(4)] public ISequence<int> Values { get; set; } = new Sequence<int>();
    [Bound(12)] public string Name { get; set; } = "";
    public short[] Pair { get; set; } = new short[2];
}

public class DdsSample
{
    public int Id { get; set; }
    public double Value { get; set; }
    public Shade Shade { get; set; }
    public DdsBody Body { get; set; } = new();
    /// <summary>
    /// At most three points are allowed. The round-trip test sends one, yet the slot still holds
    /// three.
    /// </summary>
    [Bound(3)] public ISequence<DdsPoint> Points { get; set; } = new Sequence<DdsPoint>();
}

public class Mixed
{
    public byte Flag { get; set; }
    public double Amount { get; set; }
}

public class Padded
{
    public Mixed Inner { get; set; } = new();
}

public class CutBody
{
    /// <summary>
    /// Both members allow four bytes, one as an inline fixed field and one as a bounded string, so
    /// the UTF-8 cut is checked in both forms.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string Fixed = "";
    [Bound(4)] public string Bounded { get; set; } = "";
}

public class Cut
{
    public CutBody Body { get; set; } = new();
}

public class NoteBody
{
    public string Text { get; set; } = "";
}

public class Note
{
    public NoteBody Body { get; set; } = new();
}

public class Pair
{
    public int Wide { get; set; }
    public short Narrow { get; set; }
}

public class Crate
{
    public int Id { get; set; }
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)] public string Code = "";
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public int[] Pair = new int[2];
    [Bound(8)] public string Name { get; set; } = "";
    public string Note { get; set; } = "";
    [Bound(3)] public ISequence<short> Sizes { get; set; } = new Sequence<short>();
}

public class CrateHolder
{
    public Crate Crate { get; set; } = new();
}

public class Tally
{
    public byte Flag { get; set; }
    public long[] Longs { get; set; } = new long[2];
    /// <summary>
    /// Bounded holds at most two ints, while Open has no bound and is sized by its contents.
    /// </summary>
    [Bound(2)] public ISequence<int> Bounded { get; set; } = new Sequence<int>();
    public ISequence<int> Open { get; set; } = new Sequence<int>();
    public int After { get; set; }
}

public class SerializationTests
{
    /// <summary>
    /// Fails the test if encoding fails. ToArray copies the written bytes before the using block
    /// disposes the buffer, so the returned array stays usable.
    /// </summary>
    private static byte[] Encode(DdsBinarySerializer serializer, object sample)
    {
        Assert.True(serializer.Encode(sample, out var buffer));
        using (buffer) return buffer.WrittenMemory.ToArray();
    }

    [Theory]
    [InlineData(CdrEncodingKind.Xcdr1, true)]
    [InlineData(CdrEncodingKind.Xcdr1, false)]
    [InlineData(CdrEncodingKind.Xcdr2, true)]
    [InlineData(CdrEncodingKind.Xcdr2, false)]
    public void CdrSerializer_RoundTripsSample(CdrEncodingKind kind, bool isLittleEndian)
    {
        var sample = new CdrSample
        {
            Count = 7, Ratio = 2.5, Shade = Shade.Blue, Text = "héllo", Tag = "short",
            Values = new Sequence<int> { 1, -2, 3 }, Fixed = [10, 20, 30],
            Inner = new CdrInner { Level = -4, Label = "in" },
        };
        // Each of the four encoding and byte-order pairs must round-trip the same sample,
        // including the non-ASCII text and the nested class.
        var serializer = new CdrSerializer(kind, isLittleEndian);

        Assert.True(serializer.Encode(sample, out var buffer));
        using (buffer)
        {
            // SizeOf must predict the exact encoded length, not merely an upper bound.
            Assert.Equal(serializer.SizeOf(sample), buffer.WrittenMemory.Length);
            Assert.True(serializer.Decode<CdrSample>(new ReadOnlySequence<byte>(buffer.WrittenMemory), out var decoded));
            Assert.Equivalent(sample, decoded, strict: true);
        }
    }

    [Fact]
    public void DdsBinarySerializer_RoundTripsFixedLayoutWithConverters()
    {
        var sample = new DdsSample
        {
            Id = 3, Value = -1.25, Shade = Shade.Green,
            Body = new DdsBody
            {
                Code = "AB12", Triple = [1, 2, 3], Values = new Sequence<int> { 9, 8 }, Name = "name", Pair = [5, -6],
            },
            Points = new Sequence<DdsPoint> { new() { X = 1, Y = 2 } },
        };
        var serializer = new DdsBinarySerializer();

        var bytes = Encode(serializer, sample);

        // Id 4, pad 4, Value 8, Shade 4, pad 4, Body 60 (Code 8, Triple 12, Values 4+4*4, Name 4+12, Pair 4),
        // Points 4 + 3 slots of 8: bounded members keep their full slots whatever they hold.
        Assert.Equal(112, bytes.Length);
        Assert.Equal(serializer.SizeOf(sample), bytes.Length);
        Assert.True(serializer.Decode<DdsSample>(new ReadOnlySequence<byte>(bytes), out var decoded));
        Assert.Equivalent(sample, decoded, strict: true);
    }

    [Fact]
    public void DdsBinarySerializer_LaysOutTheSamplesOwnMembersAsThoseOfANestedClass()
    {
        var sample = new Crate { Id = 9, Code = "AB", Pair = [1, 2], Name = "crate", Note = "fragile", Sizes = new Sequence<short> { 1, 2 } };
        var serializer = new DdsBinarySerializer();

        var bytes = Encode(serializer, sample);

        // Encoding the Crate directly must give the same bytes as encoding a holder whose only
        // member is that Crate, so a top-level sample is laid out like a nested class.
        Assert.Equal(Encode(serializer, new CrateHolder { Crate = sample }), bytes);
        Assert.Equal(serializer.SizeOf(sample), bytes.Length);
        Assert.True(serializer.Decode<Crate>(new ReadOnlySequence<byte>(bytes), out var decoded));
        Assert.Equivalent(sample, decoded, strict: true);
    }

    [Fact]
    public void DdsBinarySerializer_KeepsEmptyArraysAlignedOverfullSequencesBoundedAndSizesOpenSequences()
    {
        // Longs is sent empty but comes back as two zero longs, and Bounded is sent with three
        // ints but comes back with its first two. Open comes back with both of its items.
        var sample = new Tally { Flag = 1, Longs = [], Bounded = new Sequence<int> { 1, 2, 3 }, Open = new Sequence<int> { 4, 5 }, After = 7 };
        var serializer = new DdsBinarySerializer();

        var bytes = Encode(serializer, sample);

        Assert.Equal(serializer.SizeOf(sample), bytes.Length);
        Assert.True(serializer.Decode<Tally>(new ReadOnlySequence<byte>(bytes), out var decoded));
        Assert.Equivalent(new { Flag = (byte)1, Longs = new long[2], Bounded = new[] { 1, 2 }, Open = new[] { 4, 5 }, After = 7 }, decoded, strict: true);
    }

    [Fact]
    public void Decode_FillsAStructTypeArgument()
    {
        var serializer = new DdsBinarySerializer();

        // Decode also fills a value type, so a struct sample encodes and decodes without a holder
        // class.
        Assert.True(serializer.Decode<DdsPoint>(new ReadOnlySequence<byte>(Encode(serializer, new DdsPoint { X = 1, Y = 2 })), out var point));

        Assert.Equal((1, 2), (point.X, point.Y));
    }

    [Theory]
    [InlineData(0, 16, 8)]
    [InlineData(4, 12, 4)]
    public void Padding_AlignsMembersToNaturalAlignmentCappedByAlign(int align, int length, int amountOffset)
    {
        var sample = new Padded { Inner = new Mixed { Flag = 1, Amount = 0.5 } };
        // With align 0, the double keeps its natural 8-byte alignment: Flag at byte 0, seven zero
        // bytes, Amount at 8, 16 bytes in all. With align 4, the alignment is capped at 4: three
        // zero bytes, Amount at 4, 12 bytes in all.
        var serializer = new DdsBinarySerializer(align);

        var bytes = Encode(serializer, sample);

        Assert.Equal(length, bytes.Length);
        // The range from byte 1 up to amountOffset is the padding between Flag and Amount, and it
        // must be zero.
        Assert.All(bytes[1..amountOffset], b => Assert.Equal(0, b));
        Assert.Equal(0.5, BitConverter.ToDouble(bytes, amountOffset));
        Assert.True(serializer.Decode<Padded>(new ReadOnlySequence<byte>(bytes), out var decoded));
        Assert.Equivalent(sample, decoded, strict: true);
    }

    [Fact]
    public void Bound_CutsUtf8TextOnCharacterBoundary()
    {
        // "aé€" is 1 + 2 + 3 bytes; a 4-byte bound falls inside "€", so only "aé" (3 bytes) is kept.
        var sample = new Cut { Body = new CutBody { Fixed = "aé€", Bounded = "aé€" } };
        var serializer = new DdsBinarySerializer();

        Assert.True(serializer.Decode<Cut>(new ReadOnlySequence<byte>(Encode(serializer, sample)), out var decoded));

        Assert.Equal("aé", decoded.Body.Fixed);
        Assert.Equal("aé", decoded.Body.Bounded);
    }

    [Fact]
    public void Decode_FailsOnLengthPrefixBeyondData()
    {
        var serializer = new DdsBinarySerializer();
        var bytes = Encode(serializer, new Note { Body = new NoteBody { Text = "hello" } });
        Assert.True(serializer.Decode<Note>(new ReadOnlySequence<byte>(bytes), out _));

        // With the default byte order, this sets the top byte of the leading four-byte length
        // prefix of Text. The declared length then far exceeds the buffer, and Decode must report
        // failure by returning false.
        bytes[3] = 0x7F;

        Assert.False(serializer.Decode<Note>(new ReadOnlySequence<byte>(bytes), out _));
    }

    [Fact]
    public void BigEndian_WritesMostSignificantByteFirst()
    {
        var sample = new Pair { Wide = 0x01020304, Narrow = 0x0506 };
        var serializer = new DdsBinarySerializer(isLittleEndian: false);

        var bytes = Encode(serializer, sample);

        // Wide is written as 01 02 03 04 and Narrow as 05 06. Two zero bytes follow, rounding the
        // size up to a multiple of Wide's four-byte alignment.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0, 0 }, bytes);
        Assert.True(serializer.Decode<Pair>(new ReadOnlySequence<byte>(bytes), out var decoded));
        Assert.Equivalent(sample, decoded, strict: true);
    }
}
