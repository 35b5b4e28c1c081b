using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ElviLor.Enc.Common;

/// <summary>
/// Sizes, alignments and member converters of the aligned binary layout written by <see cref="BinarySerializer"/>.
/// </summary>
public static class BinaryUtil
{
    private static readonly ConcurrentDictionary<Type, int> Aligns = new();
    private static readonly object ConverterLock = new();
    /// <summary>Replaced as a whole under the lock; the latest registration comes first.</summary>
    private static volatile IBinaryMemberConverter[] converters = [];

    /// <summary>
    /// A new default instance: an empty string, an empty array, or the result of the public parameterless
    /// constructor (the zero value for a struct); null for abstract types and classes without one.
    /// </summary>
    public static object? InstanceOf(Type type) =>
        type == typeof(string) ? string.Empty
        : type.IsArray ? Array.CreateInstance(type.GetElementType()!, 0)
        : type.IsAbstract || !type.IsValueType && type.GetConstructor(Type.EmptyTypes) is null ? null
        : Activator.CreateInstance(type);

    /// <summary>
    /// Bytes a default instance of <paramref name="type"/> takes when encoded at position 0;
    /// an <paramref name="align"/> of 0 or less uses the natural alignment.
    /// </summary>
    public static int SizeOf(Type type, int align)
    {
        int size = 0;
        BinarySerializer.Size(type, InstanceOf(type), null, align, align <= 0, BinarySerializer.Encoding, ref size);
        return size;
    }

    /// <summary>Adds to <paramref name="size"/> the bytes of <paramref name="value"/> laid out from its own start; a null value adds nothing.</summary>
    public static void SizeOf(object? value, int align, bool isDefaultAlign, ref int size)
    {
        if (value is null) return;
        int own = 0;
        BinarySerializer.Size(value.GetType(), value, null, align, isDefaultAlign, BinarySerializer.Encoding, ref own);
        size += own;
    }

    /// <summary>
    /// Natural alignment: the size of a primitive or enum, that of the element for an array, 4 (the length
    /// prefix) for strings and other collections, and the largest member alignment (at least 1) for a class or struct.
    /// </summary>
    public static int GetAlign(Type type) => Aligns.GetOrAdd(type, static t =>
        PrimitiveSize(t) is var size && size > 0 ? size
        : t.IsArray ? GetAlign(t.GetElementType()!)
        : typeof(IEnumerable).IsAssignableFrom(t) ? 4
        : BinarySerializer.GetSerializableMembers(t).Select(m => GetAlign(m.GetActualType())).DefaultIfEmpty(1).Max());

    /// <summary>
    /// True for a member with <c>[MarshalAs(ByValTStr)]</c> or <c>[MarshalAs(ByValArray)]</c> and a positive
    /// SizeConst; <paramref name="alignCount"/> then gets its fixed slot size: SizeConst bytes for a string,
    /// SizeConst elements of <see cref="SizeOf(Type, int)"/> for an array.
    /// </summary>
    public static bool CheckMarshalAs(MemberInfo member, int align, bool isDefaultAlign, ref int alignCount)
    {
        if (FixedSlot(member) is not { } marshal) return false;
        alignCount = marshal.Value == UnmanagedType.ByValTStr
            ? marshal.SizeConst
            : marshal.SizeConst * SizeOf(member.GetActualType().GetElementType()!, align);
        return true;
    }

    /// <summary>Writes <paramref name="padBytes"/> zero bytes and returns how many were written.</summary>
    public static int UpdatePadding(IBufferWriter<byte> buffer, int padBytes)
    {
        if (padBytes <= 0) return 0;
        buffer.GetSpan(padBytes)[..padBytes].Clear();
        buffer.Advance(padBytes);
        return padBytes;
    }

    /// <summary>Adds a converter; it is consulted before those registered earlier.</summary>
    public static void RegisterMemberConverter(IBinaryMemberConverter converter)
    {
        ArgumentNullException.ThrowIfNull(converter);
        lock (ConverterLock) converters = [converter, .. converters];
    }

    internal static IBinaryMemberConverter? FindConverter(Type type, MemberInfo member) =>
        Array.Find(converters, c => c.CanConvert(type, member));

    internal static MarshalAsAttribute? FixedSlot(MemberInfo member) =>
        member.GetCustomAttribute<MarshalAsAttribute>() is { SizeConst: > 0, Value: UnmanagedType.ByValTStr or UnmanagedType.ByValArray } marshal
            ? marshal : null;

    /// <summary>Encoded size of a primitive or enum (char takes 2 bytes); 0 for anything else.</summary>
    internal static int PrimitiveSize(Type type) => Type.GetTypeCode(type) switch
    {
        TypeCode.Boolean or TypeCode.SByte or TypeCode.Byte => 1,
        TypeCode.Char or TypeCode.Int16 or TypeCode.UInt16 => 2,
        TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
        TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Double => 8,
        _ => 0,
    };
}
