using System.Buffers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Omg.Types;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// DDS 내장 CDR(XCDR1) 멤버 컨버터 공통 기반.    
    /// </summary>    
    public abstract class DdsBinaryConverterBase : IBinaryMemberConverter
    {
        /// <inheritdoc/>
        public abstract bool CanConvert(Type type, MemberInfo? member);
        /// <inheritdoc/>
        public abstract void SizeOf(Type type, MemberInfo? member, int align, bool isDefaultAlign, ref int size);
        /// <inheritdoc/>
        public abstract int Write(IBufferWriter<byte> buffer, Type type, object? value, MemberInfo? member,
            int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int currentPosition);
        /// <inheritdoc/>
        public abstract int Read(ReadOnlySequence<byte> buffer, Type type, object target, MemberInfo? member,
            int align, bool isDefaultAlign, bool isLittleEndian, Encoding encoding, ref int offset);

        /// <summary>
        /// 멤버에 선언된 경계값을 가져옵니다. 경계가 없으면 <c>0</c>을 반환합니다.
        /// </summary>        
        protected static int GetBound(MemberInfo? member) =>
            member?.GetCustomAttribute<BoundAttribute>()?.Value ?? 0;

        /// <summary>
        /// <paramref name="position"/>을 정렬하기 위해 삽입해야 하는 패딩 바이트 수를 계산합니다.
        /// 컨버터는 현재 위치만 보고하고, 패딩을 실제로 쓰거나 총 크기에 더하는 일은 호출 측(직렬화기/생성 코드)의 책임입니다.
        /// </summary>        
        protected static int CountPadding(int position, int align)
        {
            // Alignment is capped at 4 here, unlike the XCDR1 8-byte rule in CdrSerializer.
            var unit = align <= 1 ? 1 : Math.Min(4, align);
            // Bit-mask padding only works when the unit is a power of two; position 5 with unit 4
            // gives 3.
            return unit <= 1 ? 0 : -position & (unit - 1);
        }

        /// <summary>
        /// 원소 타입의 직렬화 크기를 계산합니다.
        /// </summary>        
        protected static int GetElementSize(Type elemType, int align, bool isDefaultAlign) =>
            BinaryUtil.SizeOf(elemType, isDefaultAlign ? 0 : align);

        /// <summary>
        /// primitive 배열(byte[], int[] 등) 형태 판단.
        /// </summary>        
        protected static bool IsPrimitiveElement(Type elemType) => elemType.IsPrimitive || elemType.IsEnum;

        /// <summary>
        /// 4바이트 개수를 기록합니다. 현재 위치 4바이트 정렬은 호출 측에서 처리합니다.
        /// </summary>        
        protected static void WriteCount(IBufferWriter<byte> buffer, int count, bool isLittleEndian)
        {
            var span = buffer.GetSpan(4);
            // Writes in the machine's byte order and swaps only when big-endian output is wanted,
            // which assumes a little-endian host.
            Unsafe.WriteUnaligned(ref span[0], count);
            if (!isLittleEndian)
            {
                ref var b0 = ref span[0];
                var temp = span[3];
                span[3] = b0;
                b0 = temp;
                ref var b1 = ref span[1];
                temp = span[2];
                span[2] = b1;
                b1 = temp;
            }
            buffer.Advance(4);
        }

        /// <summary>
        /// 4바이트 개수를 읽습니다. <paramref name="offset"/>의 4바이트 정렬은 호출 측에서 처리합니다.
        /// </summary>        
        protected static int ReadCount(ReadOnlySequence<byte> buffer, int offset, bool isLittleEndian)
        {
            Span<byte> temp = stackalloc byte[4];
            buffer.Slice(offset, 4).CopyTo(temp);
            // The mirror of WriteCount's swap, under the same little-endian host assumption.
            if (!isLittleEndian)
            {
                ref var b0 = ref temp[0];
                var temp1 = temp[3];
                temp[3] = b0;
                b0 = temp1;
                ref var b1 = ref temp[1];
                temp1 = temp[2];
                temp[2] = b1;
                b1 = temp1;
            }
            return Unsafe.ReadUnaligned<int>(ref temp[0]);
        }

        /// <summary>
        /// <paramref name="byteCount"/> 바이트만큼 0으로 채웁니다.
        /// </summary>        
        protected static void ZeroFill(IBufferWriter<byte> buffer, int byteCount)
        {
            if (byteCount <= 0)
            {
                return;
            }
            var span = buffer.GetSpan(byteCount);
            span.Slice(0, byteCount).Clear();
            buffer.Advance(byteCount);
        }

        /// <summary>
        /// primitive/enum 원소 하나를 읽습니다. <see cref="BinarySerializer.EncodeAt"/>가 쓴 원소의 역 연산입니다.
        /// </summary>
        protected static object? ReadPrimitiveElement(ReadOnlySequence<byte> buffer, Type elemType, int align, bool isLittleEndian, ref int offset)
        {
            var element = BinaryUtil.InstanceOf(elemType)!;
            BinarySerializer.DecodeAt(buffer, elemType, element, align, false, isLittleEndian, BinarySerializer.Encoding, ref offset);
            return element;
        }

    }
}
