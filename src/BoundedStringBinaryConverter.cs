using System.Buffers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Omg.Types;
using Rti.Types.Dynamic;

namespace ElviLor.Enc.Net {
    /// <summary>
    /// string[bound] (또는 string[bound]&lt;maxLen&gt;) 필드 컨버터.
    /// dynamic CDR(<see cref="MemberKind.StringKind" /> + Bound/MaximumLength)과
    /// 고정폭 CDR(char[N])이 같은 와이어 포맷(uint32 길이 + N바이트)이므로 한 컨버터로 처리합니다.
    /// 저장 전체 배열(N+4)이 아니라 실제 문자열 길이만큼만 기록합니다.
    /// </summary>
    public sealed class BoundedStringBinaryConverter : DdsBinaryConverterBase {
        public override bool CanConvert(Type type, MemberInfo? member) {
            if (type != typeof(string)) return false;
            // Only bounded strings qualify; a bound of zero or less leaves the member to other
            // converters.
            if (GetBound(member) <= 0) return false;
            // [MarshalAs] 고정 char[N]은 MarshalAsBinaryConverter(UTF-8, 고정폭 바이트 단위)가 담당합니다.
            // 여기는 Omg 묶기 문자열(저장은 전체 N+4 바이트, 와이어는 실제 문자열 길이)만 처리합니다.
            return member?.GetCustomAttribute<MarshalAsAttribute>() == null;
        }

        public override void SizeOf(Type type, MemberInfo? member, int align, bool isDefaultAlign,
            ref int size) {
            size += CountPadding(size, align);
            // The size is always the full bound plus the 4-byte count, e.g. bound 16 takes 20
            // bytes after padding.
            size += 4 + GetBound(member);
        }

        public override int Write(IBufferWriter<byte> buffer, Type type, object? value,
            MemberInfo? member, int align, bool isDefaultAlign, bool isLittleEndian,
            Encoding encoding, ref int currentPosition) {
            int start = currentPosition;
            int bound = GetBound(member);

            currentPosition += BinaryUtil.UpdatePadding(buffer, CountPadding(currentPosition, align));

            // A null value is written as an empty string: count 0 followed by bound zero bytes.
            byte[] src = value is string s ? encoding.GetBytes(s) : [];
            int size = Math.Min(src.Length, bound); // 묶기 한도를 넘는 꼬리는 잘라 냅니다.

            // When trimming on a continuation byte, size steps back until src[size] is a lead
            // byte, so the cut falls before a whole character.
            if (size < src.Length && encoding is System.Text.UTF8Encoding) {
                // 묶기 시점에 멀티바이트 중간을 끊지 않도록 UTF-8 연속 바이트(0b10xxxxxx) 경계까지 줄입니다.
                while (size > 0 && (src[size] & 0b1100_0000) == 0b1000_0000) size--;
            }

            // IDL 문자열 와이어: uint32 바이트 길이(NUL 제외) + 바이트 + (고정 배열이 더 길면) 0 패딩.
            WriteCount(buffer, size, isLittleEndian);
            currentPosition += 4;

            if (size > 0) {
                Span<byte> output = buffer.GetSpan(size);
                src.AsSpan(0, size).CopyTo(output);
                buffer.Advance(size);
                currentPosition += size;
            }

            // Zero padding fills the slot up to bound, e.g. a 5-byte string in a 16-byte slot gets
            // 11 zero bytes.
            ZeroFill(buffer, bound - size);
            currentPosition += Math.Max(bound - size, 0);

            return currentPosition - start;
        }

        public override int Read(ReadOnlySequence<byte> buffer, Type type, object? target,
            MemberInfo? member, int align, bool isDefaultAlign, bool isLittleEndian,
            Encoding encoding, ref int offset) {
            int start = offset;
            int bound = GetBound(member);

            // Padding must mirror the writer's CountPadding so the count is read at the same
            // offset.
            offset += CountPadding(offset, align);

            int length = ReadCount(buffer, offset, isLittleEndian);
            offset += 4;

            // 들어오는 길이가 묶기 한도(bound)를 넘으면(대개 전송측 UTF-8 멀티바이트) 묶기 크기로
            // 자릅니다. 이 연결은 모든 필드를 고정폭으로 교환하므로 한쪽이 잘라도 양쪽 오프셋이
            // 동기화됩니다.
            int size = Math.Clamp(length, 0, bound);

            string text = string.Empty;
            if (size > 0) {
                byte[] raw = new byte[size];
                buffer.Slice(offset, size).CopyTo(raw);
                text = encoding.GetString(raw);
            }

            member.SetValue(target, text);
            // The offset always advances by the full bound, not by the string length, matching the
            // fixed-width write.
            offset += bound;

            return offset - start;
        }
    }
}
