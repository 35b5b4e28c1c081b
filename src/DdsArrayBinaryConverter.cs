/*
 * Encodes a one-dimensional array member as a run of elements with no length prefix. The element
 * count is the length of the array held by a new instance of the declaring type. Members marked
 * with MarshalAs are left to other converters. Elements are written one by one through
 * BinarySerializer.EncodeAt, and any missing trailing elements are filled with zero bytes of the
 * same total width. Reading rebuilds an array of exactly the declared length through
 * BinarySerializer.DecodeAt, or reads primitive and enum elements through the base helper.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// 경계 정보가 없는 단일 차원 배열 컨버터(항상 <c>fixed</c> 크기). 정적 선언 길이만큼만 인코딩한다.
    /// 값이 정적 길이보다 짧으면 나머지를 0으로 채우고, 길면 정적 길이까지만 기록한다.
    /// </summary>    
    public sealed class DdsArrayBinaryConverter : DdsBinaryConverterBase
    {
        /// <summary>
        /// Holds one entry per member, computed once. A 0 result is cached too, so that member is
        /// never claimed by this converter.
        /// </summary>
        private static readonly ConcurrentDictionary<MemberInfo, int> DeclaredLengthCache = new();

        /// <inheritdoc/>
        public override bool CanConvert(Type type, MemberInfo? member) =>
            type.IsArray &&
            type.GetArrayRank() == 1 &&
            member is not null &&
            member.GetCustomAttribute<MarshalAsAttribute>() is null &&
            GetDeclaredLength(member) > 0;

        /// <inheritdoc/>
        public override void SizeOf(Type type, MemberInfo? member, int align, bool isDefaultAlign, ref int size)
        {
            var elementType = type.GetElementType()!;
            var elementSize = GetElementSize(elementType, align, isDefaultAlign);
            // Aligns to the smaller of element size and align, and assumes a power of two.
            // Example: size 5, int elements, align 8 gives -5 & 3 = 3, so the array starts at 8.
            size += align <= 1 ? 0 : -size & (Math.Min(elementSize, align) - 1);
            size += elementSize * GetDeclaredLength(member!);
        }

        /// <inheritdoc/>
        public override int Write(IBufferWriter<byte> buffer, Type type, object? value, MemberInfo? member,
            int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int currentPosition)
        {
            var elementType = type.GetElementType()!;
            var length = GetDeclaredLength(member!);
            var initial = currentPosition;
            var array = value as Array;
            // A null value counts as length 0. A longer array is cut to the declared length.
            var writeLength = Math.Min(array?.Length ?? 0, length);

            for (var i = 0; i < writeLength; i++)
            {
                BinarySerializer.EncodeAt(array!.GetValue(i), align, isDefaultAlign, isLittleEndian, encoding, ref currentPosition, buffer);
            }

            if (length > writeLength)
            {
                var elementSize = GetElementSize(elementType, align, isDefaultAlign);
                // With no element written yet, the zero bytes start at the alignment SizeOf pads to.
                if (writeLength == 0 && align > 1)
                {
                    currentPosition += BinaryUtil.UpdatePadding(buffer, -currentPosition & (Math.Min(elementSize, align) - 1));
                }
                // Example: declared length 4, one element written, element size 4 gives 12 zero
                // bytes.
                var pad = (length - writeLength) * elementSize;
                ZeroFill(buffer, pad);
                currentPosition += Math.Max(pad, 0);
            }
            return currentPosition - initial;
        }

        /// <inheritdoc/>
        public override int Read(ReadOnlySequence<byte> buffer, Type type, object target, MemberInfo member,
            int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int offset)
        {
            var elementType = type.GetElementType()!;
            var length = GetDeclaredLength(member);
            var initial = offset;
            var array = member.GetValue(target) as Array;
            // An existing array of the right length is filled in place. A null array or one of any
            // other length is replaced on the target.
            if (array is null || array.Length != length)
            {
                array = Array.CreateInstance(elementType, length);
                member.SetValue(target, array);
            }

            for (var i = 0; i < length; i++)
            {
                if (IsPrimitiveElement(elementType))
                {
                    array.SetValue(ReadPrimitiveElement(buffer, elementType, align, isLittleEndian, ref offset), i);
                }
                else
                {
                    var item = Activator.CreateInstance(elementType);
                    // When Activator returns null, the loop stops and the remaining slots keep
                    // their default values, with offset not advanced for them.
                    if (item is null)
                    {
                        break;
                    }
                    BinarySerializer.DecodeAt(buffer, elementType, item, align, isDefaultAlign, isLittleEndian, encoding, ref offset);
                    array.SetValue(item, i);
                }
            }
            return offset - initial;
        }

        /// <summary>
        /// Reads the declared length from a member of an instance returned by
        /// BinaryUtil.InstanceOf. A member with no declaring type, or no array on that instance,
        /// yields 0.
        /// </summary>
        private static int GetDeclaredLength(MemberInfo member) =>
            DeclaredLengthCache.GetOrAdd(member, static m =>
            {
                if (m.DeclaringType is null)
                {
                    return 0;
                }
                var instance = BinaryUtil.InstanceOf(m.DeclaringType);
                return instance is not null && m.GetValue(instance) is Array array ? array.Length : 0;
            });
    }

}
