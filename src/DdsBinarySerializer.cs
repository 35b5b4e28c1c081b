/*
 * Computes the size of a sample, encodes it and decodes it in an aligned binary layout, reading
 * and writing members through reflection. SizeOf, Encode and Decode each start at offset 0 and
 * walk the same path: a leading pad, each serializable member in order, then a trailing pad.
 * Members whose declared type is ISequence<T> are handled here, while all other members go to
 * BinarySerializer. The size, encode and decode walks must make identical padding and
 * sequence-length choices, or SizeOf stops matching the bytes Encode writes and Decode reads.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using ElviLor.Enc.Common;
using Omg.Types;

namespace ElviLor.Enc.Net;

/// <summary>
/// DDS/CDR 对齐二进制序列化器 (XTypes XCDR2 兼容)。
/// 与 XTypesSerializer (JSON/Xml) 提供相同的公共 API 风格。
/// </summary>
public class DdsBinarySerializer
{
    private static readonly Microsoft.Extensions.Logging.ILogger logger = DefaultLoggerFactory.GetInstance(typeof(DdsBinarySerializer));
    /// <summary>
    /// A value of 0 selects the alignment from BinaryUtil.GetAlign for the top-level sample's type;
    /// that alignment then applies to all of its members.
    /// </summary>
    private readonly int align;
    /// <summary>
    /// Applies to the sequence count written and read here, and is passed through to
    /// BinarySerializer for the other members.
    /// </summary>
    private readonly bool isLittleEndian;
    private readonly Encoding encoding;

    public DdsBinarySerializer(int align = 0, bool isLittleEndian = true, Encoding? encoding = default)
    {
        this.align = align;
        this.isLittleEndian = isLittleEndian;
        // When no encoding is given, the shared BinarySerializer.Encoding is used for strings.
        this.encoding = encoding ?? BinarySerializer.Encoding;
    }

    /// <summary>
    /// 计算编码后字节数
    /// </summary>
    public int SizeOf(object source)
    {
        int size = 0;
        // Size starts at 0, so the top-level sample never gets a leading pad.
        this.SizeOfInternal(source, align, align == 0, ref size);
        return size;
    }

    /// <summary>
    /// 编码为字节数组
    /// </summary>
    public bool Encode(object source, out IReadOnlyRentedBuffer<byte> buffer)
    {
        if (source == null)
        {
            buffer = RentedBuffer.Empty;
            return false;
        }
        // The buffer is rented at exactly SizeOf bytes, so this depends on the size walk matching
        // the encode walk.
        var rented = RentedBuffer.Create<byte>(this.SizeOf(source));
        buffer = rented;
        // The rented buffer is handed to the caller before encoding, so the caller receives it
        // even when this returns false.
        return Encode(source, rented);
    }
    /// <summary>
    /// 编码为字节数组
    /// </summary>
    /// <param name="source">要编码的对象</param>
    /// <param name="buffer">输出编码数据的字节数组</param>
    /// <returns>编码是否成功</returns>
    public bool Encode(object source, IBufferWriter<byte> buffer)
    {
        if (source == null)
        {
            return false;
        }

        try
        {
            int currentPosition = 0;
            // If an exception is thrown, bytes already advanced into the writer stay there, even
            // though this returns false.
            EncodeInternal(source, align, align == 0, isLittleEndian, encoding, ref currentPosition, buffer);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error("DdsBinarySerializer", "Encode Failed", ex);
            return false;
        }
    }

    /// <summary>
    /// 解码字节数组到对象
    /// </summary>
    /// <param name="buffer">编码数据的字节数组</param>
    /// <param name="source">要解码的对象</param>
    /// <returns>解码是否成功</returns>
    public bool Decode<T>(ReadOnlySequence<byte> buffer, out T source) where T : new()
    {
        // A struct is decoded into one box and copied out of it, so the caller sees the values.
        object boxed = new T();
        var decoded = Decode(buffer, boxed);
        // The box is copied out even when decoding fails, so source can hold the members that were
        // filled before the failure.
        source = (T)boxed;
        return decoded;
    }


    /// <summary>
    /// 解码字节数组到现有对象
    /// </summary>
    public bool Decode(ReadOnlySequence<byte> buffer, object target)
    {
        try
        {
            int offset = 0;
            // A null target makes GetType throw inside the try, so the failure is logged and false
            // is returned.
            DecodeInternal(buffer, target, target.GetType(), align, align == 0, isLittleEndian, ref offset);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error("DdsBinarySerializer", "Decode Failed", ex);
            return false;
        }
    }

    // ---- 大小计算 ----

    private void SizeOfInternal(object source, int align, bool isDefaultAlign, ref int size)
    {
        if (source == null) return;
        Type type = source.GetType();
        // The sample's own alignment then caps its members as a nested class's alignment caps its own.
        if (isDefaultAlign) (align, isDefaultAlign) = (BinaryUtil.GetAlign(type), false);

        // Rounds size up to a multiple of align, which works because align is a power of two: with
        // size 5 and align 4, -5 & 3 is 3, so size becomes 8. An align of 0 or 1 adds no padding.
        int pad = align > 1 ? -size & align - 1 : 0;
        size += pad;

        foreach (var member in BinarySerializer.GetSerializableMembers(type))
        {
            SizeOfMember(source, member, align, isDefaultAlign, ref size);
        }

        // The trailing pad makes the sample's total size a multiple of its alignment, so the next
        // field or array element starts aligned.
        int tailPad = align > 1 ? -size & align - 1 : 0;
        size += tailPad;
    }

    private void SizeOfMember(object source, MemberInfo member, int align, bool isDefaultAlign, ref int size)
    {
        var memberType = member.GetActualType();
        if (IsSequenceType(memberType, out var elemType))
        {
            int bound = GetBound(member);
            // The uint32 count is aligned to at most 4: align 8 gives 4, align 2 gives 2, and
            // align 0 gives 1, meaning no padding.
            int seqAlign = align == 0 ? 1 : Math.Min(4, align);
            int lenPad = seqAlign > 1 ? -size & seqAlign - 1 : 0;
            size += lenPad;
            size += 4; // uint32 数量
            // A bounded sequence always reserves room for bound elements whatever its current
            // count; an unbounded one adds the elements it holds, as EncodeSequence writes them.
            if (bound > 0)
            {
                // Each element is counted at the size of a fresh default instance, so elements
                // whose size varies are not measured by their current contents.
                int elemSize = GetElemSize(elemType, align, isDefaultAlign);
                size += elemSize * bound;
            }
            else if (member.GetValue(source) is System.Collections.IEnumerable items)
            {
                foreach (var item in items)
                {
                    // Null items add nothing here, and each item is measured at its actual runtime
                    // type.
                    if (item != null) BinarySerializer.Size(item.GetType(), item, null, align, isDefaultAlign, encoding, ref size);
                }
            }
        }
        else
        {
            // Other members take the layout of the members of a nested class.
            BinarySerializer.Size(memberType, member.GetValue(source), member, align, isDefaultAlign, encoding, ref size);
        }
    }

    // ---- 编码 ----

    private void EncodeInternal(object source, int align, bool isDefaultAlign, bool isLittleEndian,
                                 Encoding encoding, ref int currentPosition, IBufferWriter<byte> buffer)
    {
        if (source == null) return;
        Type type = source.GetType();
        // This mirrors SizeOfInternal step for step, so the alignment resolution and both pads
        // must stay identical between the two.
        if (isDefaultAlign) (align, isDefaultAlign) = (BinaryUtil.GetAlign(type), false);

        int pad = align > 1 ? -currentPosition & align - 1 : 0;
        // UpdatePadding returns the number of bytes it added, which keeps currentPosition equal to
        // the bytes written so far.
        currentPosition += BinaryUtil.UpdatePadding(buffer, pad);

        foreach (var member in BinarySerializer.GetSerializableMembers(type))
        {
            EncodeMember(source, member, align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition, buffer);
        }

        int tailPad = align > 1 ? -currentPosition & align - 1 : 0;
        currentPosition += BinaryUtil.UpdatePadding(buffer, tailPad);
    }

    private void EncodeMember(object source, MemberInfo member, int align, bool isDefaultAlign,
                               bool isLittleEndian, Encoding encoding, ref int currentPosition,
                               IBufferWriter<byte> buffer)
    {
        var memberType = member.GetActualType();
        object? value = member.GetValue(source);

        if (IsSequenceType(memberType, out var elemType))
        {
            EncodeSequence(value, member, elemType, align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition, buffer);
        }
        else
        {
            // Primitives, strings and nested classes are all written by BinarySerializer with the
            // same alignment state.
            BinarySerializer.Write(buffer, memberType, value, member, align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition);
        }
    }

    private void EncodeSequence(object? value, MemberInfo member, Type elemType, int align,
                                 bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
                                 ref int currentPosition, IBufferWriter<byte> buffer)
    {
        // Same rule as in SizeOfMember: the sequence count aligns to min(4, align), and to nothing
        // when align is 0.
        int seqAlign = align == 0 ? 1 : Math.Min(4, align);
        int lenPad = seqAlign > 1 ? -currentPosition & seqAlign - 1 : 0;
        currentPosition += BinaryUtil.UpdatePadding(buffer, lenPad);

        // 计算实际集合数量
        int actualCount = 0;
        if (value is System.Collections.IEnumerable enumerable)
        {
            // This first pass only counts the items, because the count has to be written before
            // any element.
            foreach (var _ in enumerable) actualCount++;
        }
        int bound = GetBound(member);
        // Items beyond the bound are not written, so the count and the reserved slots agree.
        if (bound > 0 && actualCount > bound) actualCount = bound;
        var span = buffer.GetSpan(4);
        // WriteUnaligned stores the int in host byte order; the swap below reverses the four bytes
        // when big-endian output is requested.
        System.Runtime.CompilerServices.Unsafe.WriteUnaligned(ref span[0], actualCount);
        if (!isLittleEndian)
        {
            // 手动字节交换
            (span[0], span[3]) = (span[3], span[0]);
            (span[1], span[2]) = (span[2], span[1]);
        }
        buffer.Advance(4);
        currentPosition += 4;

        int actualItems = 0;
        if (value is System.Collections.IEnumerable enumerableItems)
        {
            foreach (var item in enumerableItems)
            {
                // Stops at the clipped count, so a sequence of 7 items with a bound of 5 writes
                // only 5 of them.
                if (actualItems == actualCount) break;
                BinarySerializer.EncodeAt(item, align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition, buffer);
                actualItems++;
            }
        }

        if (bound > actualItems)
        {
            int alignCount = GetElemSize(elemType, align, isDefaultAlign);
            // Fills the unused bounded slots so the sequence always takes bound × element size
            // bytes. For example, with a bound of 5, 2 items written and an element size of 8,
            // this adds 24 zero bytes. Unbounded sequences have a bound of 0 and get no fill.
            int totalPad = (bound - actualItems) * alignCount;
            if (totalPad > 0)
            {
                var padSpan = buffer.GetSpan(totalPad);
                padSpan = padSpan.Slice(0, totalPad);
                // Memory returned by GetSpan is not guaranteed to be empty, so the pad is cleared
                // to write zeros.
                padSpan.Clear();
                buffer.Advance(totalPad);
                currentPosition += totalPad;
            }
        }
    }

    // ---- 解码 ----

    private void DecodeInternal(ReadOnlySequence<byte> buf, object target, Type type, int align,
                                 bool isDefaultAlign, bool isLittleEndian, ref int offset)
    {
        if (target == null) return;

        // Uses the type passed in rather than a runtime lookup, and otherwise mirrors
        // EncodeInternal's alignment and padding exactly.
        if (isDefaultAlign) (align, isDefaultAlign) = (BinaryUtil.GetAlign(type), false);
        int pad = align > 1 ? -offset & align - 1 : 0;
        offset += pad;

        foreach (var member in BinarySerializer.GetSerializableMembers(type))
        {
            DecodeMember(buf, target, member, align, isDefaultAlign, isLittleEndian, ref offset);
        }

        int tailPad = align > 1 ? -offset & align - 1 : 0;
        offset += tailPad;
    }

    private void DecodeMember(ReadOnlySequence<byte> buf, object target, MemberInfo member,
                               int align, bool isDefaultAlign, bool isLittleEndian, ref int offset)
    {
        var memberType = member.GetActualType();

        if (IsSequenceType(memberType, out var elemType))
        {
            DecodeSequence(buf, target, member, elemType, align, isDefaultAlign, isLittleEndian, ref offset);
        }
        else
        {
            // ReadMember assigns the decoded value directly onto target.
            BinarySerializer.ReadMember(buf, target, member, align, isDefaultAlign, isLittleEndian, encoding, ref offset);
        }
    }

    private void DecodeSequence(ReadOnlySequence<byte> buf, object target, MemberInfo member, Type elemType,
                                 int align, bool isDefaultAlign, bool isLittleEndian, ref int offset)
    {
        int seqAlign = align == 0 ? 1 : Math.Min(4, align);
        int lenPad = seqAlign > 1 ? -offset & seqAlign - 1 : 0;
        offset += lenPad;

        Span<byte> countBuf = stackalloc byte[4];
        // If fewer than 4 bytes remain, Slice throws, and Decode turns that into a false result.
        buf.Slice(offset, 4).CopyTo(countBuf);
        if (!isLittleEndian)
        {
            (countBuf[0], countBuf[3]) = (countBuf[3], countBuf[0]);
            (countBuf[1], countBuf[2]) = (countBuf[2], countBuf[1]);
        }
        int actualCount = Unsafe.ReadUnaligned<int>(ref countBuf[0]);
        offset += 4;

        int bound = GetBound(member);
        // A count larger than the bound is clipped: a count of 9 with a bound of 5 decodes only 5
        // items.
        int itemCount = bound > 0 ? Math.Min(actualCount, bound) : actualCount;

        // The list instance already on the target is reused and refilled; a member whose value is
        // null or not an IList gets no items.
        var list = member.GetValue(target) as System.Collections.IList;
        if (list != null)
        {
            list.Clear();
            for (int i = 0; i < itemCount; i++)
            {
                // Each element is a new instance created with the parameterless constructor, and
                // DecodeAt then fills it from the buffer.
                var item = Activator.CreateInstance(elemType);
                if (item == null) break;
                BinarySerializer.DecodeAt(buf, elemType, item, align, isDefaultAlign, isLittleEndian, encoding, ref offset);
                if (elemType.IsValueType)
                    list.Add(item);
                else
                    list.Add(item);
            }
        }
        else
        {
            itemCount = 0;
        }

        // Skips the bytes that were not decoded so offset lands on the next member. For example,
        // with a bound of 5, a count of 2 and an element size of 8, it skips 24 bytes. Without a
        // list, every one of the count (or bound) slots is skipped.
        int consumed = bound > 0 ? bound : actualCount;
        if (consumed > itemCount)
        {
            int alignCount = GetElemSize(elemType, align, isDefaultAlign);
            offset += (consumed - itemCount) * alignCount;
        }
    }

    // ---- 工具 ----

    private static bool IsSequenceType(Type type, out Type elementType)
    {
        elementType = null!;
        if (!type.IsGenericType) return false;
        // Only a declared type that is exactly ISequence<T> counts as a sequence; other collection
        // types go through BinarySerializer.
        if (type.GetGenericTypeDefinition() != typeof(ISequence<>)) return false;
        elementType = type.GetGenericArguments()[0];
        return true;
    }

    private static int GetBound(MemberInfo member)
    {
        // A member without a BoundAttribute gets 0, which this class treats as unbounded.
        return member.GetCustomAttribute<BoundAttribute>()?.Value ?? 0;
    }

    private int GetElemSize(Type elemType, int align, bool isDefaultAlign)
    {
        int size = 0;
        // Sizes a default instance of the element type, and that is the per-slot width used for
        // both bound padding and skipping.
        BinaryUtil.SizeOf(BinaryUtil.InstanceOf(elemType), align, isDefaultAlign, ref size);
        return size;
    }

    private static object? GetDefaultFor(Type type)
    {
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
