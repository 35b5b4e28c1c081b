using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ElviLor.Enc.Common;

/// <summary>
/// Aligned binary layout. Every value is padded, relative to the position counted from the start of the
/// encoding, to its alignment: the smaller of <see cref="BinaryUtil.GetAlign"/> and <c>align</c> (no cap
/// when 0 or less). Primitives and enums take their size in the requested byte order, a string a 4-byte
/// byte count and its bytes, a class or struct its members in <see cref="GetSerializableMembers"/> order
/// with tail padding to its alignment. A <c>[MarshalAs]</c> ByValTStr / ByValArray member takes a fixed
/// slot, and a member that a registered <see cref="IBinaryMemberConverter"/> accepts is left to it.
/// </summary>
public static class BinarySerializer
{
    private static readonly ConcurrentDictionary<Type, MemberInfo[]> Members = new();

    /// <summary>Default text encoding (UTF-8 without byte order mark).</summary>
    public static Encoding Encoding { get; } = new UTF8Encoding(false);

    /// <summary>
    /// Public instance fields and readable non-indexed properties, base type first, in declaration order:
    /// an auto-property is placed by its backing field, other properties after the fields.
    /// </summary>
    public static IEnumerable<MemberInfo> GetSerializableMembers(Type type) => Members.GetOrAdd(type, static t =>
        t.GetMembers(BindingFlags.Public | BindingFlags.Instance)
            .Where(m => m is FieldInfo || m is PropertyInfo { CanRead: true } p && p.GetIndexParameters().Length == 0)
            .OrderBy(m => Depth(m.DeclaringType)).ThenBy(DeclarationOrder).ToArray());

    /// <summary>Encodes <paramref name="value"/> at <paramref name="currentPosition"/> and advances it; null writes nothing.</summary>
    public static int EncodeAt(object? value, int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding,
        ref int currentPosition, IBufferWriter<byte> buffer)
    {
        int start = currentPosition;
        if (value is not null)
            Write(buffer, value.GetType(), value, null, align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition);
        return currentPosition - start;
    }

    /// <summary>
    /// Decodes a value of <paramref name="type"/> at <paramref name="offset"/> into <paramref name="target"/> in
    /// place (the members of a class or a boxed struct, the payload of a boxed primitive or enum) and advances
    /// the offset; returns the bytes read. Throws when the data is short or a length prefix is out of range.
    /// </summary>
    public static int DecodeAt(ReadOnlySequence<byte> buffer, Type type, object target, int align, bool isDefaultAlign,
        bool isLittleEndian, Encoding encoding, ref int offset)
    {
        int start = offset;
        Read(buffer, type, target, null, align, isDefaultAlign, isLittleEndian, encoding, ref offset);
        return offset - start;
    }

    internal static void Size(Type type, object? value, MemberInfo? member, int align, bool isDefaultAlign,
        Encoding encoding, ref int size)
    {
        if (member is not null && BinaryUtil.FindConverter(type, member) is { } converter)
        {
            converter.SizeOf(type, member, align, isDefaultAlign, ref size);
            return;
        }
        int slot = 0;
        if (member is not null && BinaryUtil.CheckMarshalAs(member, align, isDefaultAlign, ref slot))
        {
            size += Pad(size, SlotAlign(type, align)) + slot;
            return;
        }
        int primitive = BinaryUtil.PrimitiveSize(type);
        if (primitive > 0)
        {
            size += Pad(size, Cap(primitive, align)) + primitive;
            return;
        }
        if (type == typeof(string))
        {
            size += Pad(size, Cap(4, align)) + 4 + encoding.GetByteCount(value as string ?? string.Empty);
            return;
        }
        var instance = Composite(type, value);
        int structAlign = Cap(BinaryUtil.GetAlign(type), align);
        size += Pad(size, structAlign);
        foreach (var item in GetSerializableMembers(type))
            Size(item.GetActualType(), item.GetValue(instance), item, structAlign, isDefaultAlign, encoding, ref size);
        size += Pad(size, structAlign);
    }

    internal static void Write(IBufferWriter<byte> buffer, Type type, object? value, MemberInfo? member, int align,
        bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int position)
    {
        if (member is not null && BinaryUtil.FindConverter(type, member) is { } converter)
        {
            converter.Write(buffer, type, value, member, align, isDefaultAlign, isLittleEndian, encoding, ref position);
            return;
        }
        if (member is not null && BinaryUtil.FixedSlot(member) is { } marshal)
        {
            position += BinaryUtil.UpdatePadding(buffer, Pad(position, SlotAlign(type, align)));
            if (type == typeof(string))
            {
                // The text is cut to the slot on a character boundary and the rest of the slot is zero.
                var bytes = encoding.GetBytes(value as string ?? string.Empty);
                int length = CutToBound(bytes, marshal.SizeConst, encoding);
                buffer.Write(bytes.AsSpan(0, length));
                position += length + BinaryUtil.UpdatePadding(buffer, marshal.SizeConst - length);
                return;
            }
            // Elements past SizeConst are dropped; missing ones are written as defaults.
            var array = value as Array;
            for (int i = 0; i < marshal.SizeConst; i++)
                Write(buffer, type.GetElementType()!, array is not null && i < array.Length ? array.GetValue(i) : null, null,
                    align, isDefaultAlign, isLittleEndian, encoding, ref position);
            return;
        }
        int primitive = BinaryUtil.PrimitiveSize(type);
        if (primitive > 0)
        {
            position += BinaryUtil.UpdatePadding(buffer, Pad(position, Cap(primitive, align)));
            var span = buffer.GetSpan(primitive)[..primitive];
            if (value?.GetType() == type) Payload(value, primitive).CopyTo(span);
            else span.Clear();
            if (isLittleEndian != BitConverter.IsLittleEndian) span.Reverse();
            buffer.Advance(primitive);
            position += primitive;
            return;
        }
        if (type == typeof(string))
        {
            position += BinaryUtil.UpdatePadding(buffer, Pad(position, Cap(4, align)));
            var bytes = encoding.GetBytes(value as string ?? string.Empty);
            var prefix = buffer.GetSpan(4);
            if (isLittleEndian) BinaryPrimitives.WriteInt32LittleEndian(prefix, bytes.Length);
            else BinaryPrimitives.WriteInt32BigEndian(prefix, bytes.Length);
            buffer.Advance(4);
            buffer.Write(bytes);
            position += 4 + bytes.Length;
            return;
        }
        var instance = Composite(type, value);
        int structAlign = Cap(BinaryUtil.GetAlign(type), align);
        position += BinaryUtil.UpdatePadding(buffer, Pad(position, structAlign));
        foreach (var item in GetSerializableMembers(type))
            Write(buffer, item.GetActualType(), item.GetValue(instance), item, structAlign, isDefaultAlign, isLittleEndian, encoding, ref position);
        position += BinaryUtil.UpdatePadding(buffer, Pad(position, structAlign));
    }

    /// <summary>
    /// Reads a value of <paramref name="type"/>. A boxed primitive, enum or struct, a class instance or an array
    /// of the slot length passed as <paramref name="existing"/> is filled in place and returned.
    /// </summary>
    private static object? Read(ReadOnlySequence<byte> buffer, Type type, object? existing, MemberInfo? member, int align,
        bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int offset)
    {
        if (member is not null && BinaryUtil.FixedSlot(member) is { } marshal)
        {
            offset += Pad(offset, SlotAlign(type, align));
            if (type == typeof(string))
            {
                var slot = new byte[marshal.SizeConst];
                buffer.Slice(offset, slot.Length).CopyTo(slot);
                offset += slot.Length;
                int end = Array.IndexOf(slot, (byte)0);
                return encoding.GetString(slot, 0, end < 0 ? slot.Length : end);
            }
            var elementType = type.GetElementType()!;
            var array = existing is Array current && current.Length == marshal.SizeConst
                ? current : Array.CreateInstance(elementType, marshal.SizeConst);
            for (int i = 0; i < array.Length; i++)
                array.SetValue(Read(buffer, elementType, array.GetValue(i), null, align, isDefaultAlign, isLittleEndian, encoding, ref offset), i);
            return array;
        }
        int primitive = BinaryUtil.PrimitiveSize(type);
        if (primitive > 0)
        {
            offset += Pad(offset, Cap(primitive, align));
            // Only a box of exactly this type is filled in place, so the payload written always fits.
            var box = existing?.GetType() == type ? existing : RuntimeHelpers.GetUninitializedObject(type);
            var span = Payload(box, primitive);
            buffer.Slice(offset, primitive).CopyTo(span);
            if (isLittleEndian != BitConverter.IsLittleEndian) span.Reverse();
            offset += primitive;
            return box;
        }
        if (type == typeof(string))
        {
            offset += Pad(offset, Cap(4, align));
            Span<byte> prefix = stackalloc byte[4];
            buffer.Slice(offset, 4).CopyTo(prefix);
            offset += 4;
            int length = isLittleEndian ? BinaryPrimitives.ReadInt32LittleEndian(prefix) : BinaryPrimitives.ReadInt32BigEndian(prefix);
            if (length < 0 || length > buffer.Length - offset)
                throw new InvalidDataException($"String length {length} is outside the remaining {buffer.Length - offset} bytes.");
            var bytes = new byte[length];
            buffer.Slice(offset, length).CopyTo(bytes);
            offset += length;
            return encoding.GetString(bytes);
        }
        var instance = Composite(type, existing);
        int structAlign = Cap(BinaryUtil.GetAlign(type), align);
        offset += Pad(offset, structAlign);
        foreach (var item in GetSerializableMembers(type))
            ReadMember(buffer, instance, item, structAlign, isDefaultAlign, isLittleEndian, encoding, ref offset);
        offset += Pad(offset, structAlign);
        return instance;
    }

    /// <summary>Reads <paramref name="member"/> of <paramref name="instance"/> at <paramref name="offset"/> and stores it there.</summary>
    internal static void ReadMember(ReadOnlySequence<byte> buffer, object instance, MemberInfo member, int align,
        bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int offset)
    {
        var memberType = member.GetActualType();
        // A converter stores the member on the instance itself.
        if (BinaryUtil.FindConverter(memberType, member) is { } converter)
        {
            converter.Read(buffer, memberType, instance, member, align, isDefaultAlign, isLittleEndian, encoding, ref offset);
            return;
        }
        var current = member.GetValue(instance);
        var read = Read(buffer, memberType, current, member, align, isDefaultAlign, isLittleEndian, encoding, ref offset);
        if (memberType.IsValueType || !ReferenceEquals(read, current)) member.SetValue(instance, read);
    }

    /// <summary>Cuts encoded text to at most <paramref name="bound"/> bytes without splitting a UTF-8 character.</summary>
    internal static int CutToBound(byte[] bytes, int bound, Encoding encoding)
    {
        int length = Math.Min(bytes.Length, bound);
        if (length < bytes.Length && encoding is UTF8Encoding)
            while (length > 0 && (bytes[length] & 0xC0) == 0x80) length--;
        return length;
    }

    /// <summary>The object to lay out for a class or struct; null is laid out as a default instance.</summary>
    private static object Composite(Type type, object? value)
    {
        if (typeof(IEnumerable).IsAssignableFrom(type))
            throw new NotSupportedException($"{type} needs a member converter or a [MarshalAs] fixed size.");
        return value ?? BinaryUtil.InstanceOf(type) ?? throw new NotSupportedException($"No default instance of {type}.");
    }

    /// <summary>A fixed string slot is byte-aligned; a fixed array aligns like its element.</summary>
    private static int SlotAlign(Type type, int align) =>
        type == typeof(string) ? 1 : Cap(BinaryUtil.GetAlign(type.GetElementType()!), align);

    private static int Cap(int natural, int align) => align > 0 ? Math.Min(natural, align) : natural;

    /// <summary>Bytes up to the next multiple of <paramref name="unit"/>, a power of two; position 5, unit 4 gives 3.</summary>
    private static int Pad(int position, int unit) => unit > 1 ? -position & (unit - 1) : 0;

    /// <summary>
    /// The payload of a boxed primitive or enum: a box keeps its value right where a class keeps its first
    /// field, so the bytes are reached through <see cref="RawData"/>.
    /// </summary>
    private static Span<byte> Payload(object box, int size) =>
        MemoryMarshal.CreateSpan(ref Unsafe.As<RawData>(box).Data, size);

    private sealed class RawData
    {
        public byte Data;
    }

    private static int Depth(Type? type) => type is null ? 0 : 1 + Depth(type.BaseType);

    private static int DeclarationOrder(MemberInfo member) =>
        member is PropertyInfo property
        && property.DeclaringType!.GetField($"<{property.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance) is { } field
            ? field.MetadataToken : member.MetadataToken;
}
