using System;
using System.Buffers;
using System.Reflection;
using System.Text;

namespace ElviLor.Enc.Common;

/// <summary>
/// Takes over one member of the aligned binary layout. <see cref="BinarySerializer"/> consults the
/// converters registered with <see cref="BinaryUtil.RegisterMemberConverter"/> for each member and, when one
/// accepts it, leaves padding, size, writing and reading of that member to it.
/// </summary>
public interface IBinaryMemberConverter
{
    /// <summary>True when this converter lays out a member of <paramref name="type"/>.</summary>
    bool CanConvert(Type type, MemberInfo? member);

    /// <summary>Adds the member's padding and size to <paramref name="size"/>, which is the position it starts at.</summary>
    void SizeOf(Type type, MemberInfo? member, int align, bool isDefaultAlign, ref int size);

    /// <summary>Writes the member at <paramref name="currentPosition"/>, advances it and returns the bytes written.</summary>
    int Write(IBufferWriter<byte> buffer, Type type, object? value, MemberInfo? member,
        int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int currentPosition);

    /// <summary>Reads the member at <paramref name="offset"/> and stores it on <paramref name="target"/>, the object holding it; returns the bytes read.</summary>
    int Read(ReadOnlySequence<byte> buffer, Type type, object target, MemberInfo? member,
        int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int offset);
}
