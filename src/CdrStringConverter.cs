using System.Buffers;
using System.IO;
using System.Reflection;
using System.Text;
using Omg.Types;

namespace ElviLor.Enc.Net
{
    /// <summary>
    /// CDR(IDL) 문자열 멤버를 인코딩하는 컨버터.
    /// 경계를 가진 문자열(BoundedString)은 멤버의 <see cref="BoundAttribute"/> 값(바이트 기준)만큼
    /// 문자 경계를 지켜 자른다.
    /// </summary>    
    public sealed class CdrStringConverter : ICdrMemberConverter
    {
        /// <inheritdoc/>
        public bool CanConvert(Type type, MemberInfo? member) => type == typeof(string);

        /// <inheritdoc/>
        public void SizeOf(CdrSerializer serializer, Type type, object? value, MemberInfo? member, ref int size)
        {
            CdrSerializer.Align(ref size, 4);
            // The 4-byte length prefix, the text bytes and one terminating zero; "ab" in UTF-8 at
            // size 0 gives 4+2+1=7.
            size += 4 + GetBytes(serializer, value, member).Length + 1;
        }

        /// <inheritdoc/>
        public void Write(CdrSerializer serializer, IBufferWriter<byte> buffer, Type type, object? value, MemberInfo? member, ref int position)
        {
            var bytes = GetBytes(serializer, value, member);
            // The wire length includes the terminator, so an empty string is written as length 1
            // followed by one zero byte.
            serializer.WriteUInt32(buffer, unchecked((uint)(bytes.Length + 1)), ref position);
            var span = buffer.GetSpan(bytes.Length + 1);
            bytes.CopyTo(span);
            span[bytes.Length] = 0x00;
            buffer.Advance(bytes.Length + 1);
            position += bytes.Length + 1;
        }

        /// <inheritdoc/>
        public object? Read(CdrSerializer serializer, ReadOnlySequence<byte> buffer, Type type, object? existingValue, MemberInfo? member, ref int offset)
        {
            var length = unchecked((int)serializer.ReadUInt32(buffer, ref offset));
            // Checks the declared length against the remaining bytes before allocating, so a
            // corrupt prefix cannot cause a huge array.
            if (length < 0 || length > buffer.Length - offset)
            {
                throw new InvalidDataException($"문자열 길이가 유효하지 않습니다: {length}");
            }
            // Lengths 0 and 1 both decode to an empty string; the terminator, if any, is skipped.
            if (length <= 1)
            {
                offset += length;
                return string.Empty;
            }
            // The trailing terminator byte is left out of the decoded text.
            var bytes = new byte[length - 1];
            buffer.Slice(offset, length - 1).CopyTo(bytes);
            offset += length;
            return serializer.StringEncoding.GetString(bytes);
        }

        // 멤버의 [Bound(n)]은 문자열의 인코딩된 바이트 길이 제한으로 본다.
        // UTF-8 등 가변 폭(multi-byte) 인코딩의 문자 중간 지점에서 잘리지 않도록, 잘린 지점이 문자 중간이면
        // 문자 경계까지 되돌린다.
        private static byte[] GetBytes(CdrSerializer serializer, object? value, MemberInfo? member)
        {
            var bytes = serializer.StringEncoding.GetBytes(value as string ?? string.Empty);
            var bound = member?.GetCustomAttribute<BoundAttribute>()?.Value ?? 0;
            if (bound <= 0 || bytes.Length <= bound)
            {
                return bytes;
            }
            var end = bound;
            if (serializer.StringEncoding is UTF8Encoding)
            {
                // UTF-8의 연속 바이트(0b10xxxxxx)이면 잘린 지점이 문자 중간이다. 문자 경계까지 되돌린다.
                for (; end > 0 && (bytes[end] & 0xC0) == 0x80; end--) { }
            }
            return bytes.AsSpan(0, end).ToArray();
        }
    }
}
