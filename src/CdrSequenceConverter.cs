/*
 * Handles types that are or implement ISequence<T>, writing a uint32 element count followed by
 * each element through the CdrSerializer. A Bound attribute on the member caps the count: SizeOf
 * and Write stop after bound elements, while Read consumes every element on the wire but keeps
 * only the first bound. Bound and element-type lookups are cached in static dictionaries shared
 * across instances and threads. Read clears and refills an existing list, or creates one when none
 * is given.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Omg.Types;
using Rti.Types;
using Rti.Types.Dynamic;

namespace ElviLor.Enc.Net {
    /// <summary>
    /// sequence&lt;T&gt; 컨버터(CDR 호환 길이 프리픽스 포함).
    /// Omg(dynamic)의 MemberKindEx.SequenceKind은 sequence&lt;T&gt;와 sequence&lt;T,N&gt;로 확장됩니다.
    /// 
    /// 배열과 달리 요소 수가 가변입니다. 요소 수를 encapsulation 시작(0) 기준 최근 4바이트 경계에 두고
    /// 요소 수의 4바이트(uint) + 요소 나열로 직렬화하며, 이때 요소 정렬만큼 패딩을 넣어 크기를 맞춥니다.
    /// (CDR 규격: uint32 길이 + 요소 나열)
    /// </summary>
    public sealed class CdrSequenceConverter : ICdrMemberConverter {
        /// <summary>
        /// Bound per member, 0 when the attribute is absent, which every method treats as
        /// unbounded.
        /// </summary>
        private static readonly ConcurrentDictionary<MemberInfo, int>
            BoundCache = new();
        private static readonly ConcurrentDictionary<Type, Type?>
            ElementTypeCache = new();

        private static int GetBound(MemberInfo? member) {
            if (member is null) return 0;

            return BoundCache.GetOrAdd(member, static m =>
                m.GetCustomAttribute<BoundAttribute>()?.Value ?? 0);
        }

        public bool CanConvert(Type type, MemberInfo? member) {
            return TryGetElementType(type, out _);
        }

        public void SizeOf(CdrSerializer serializer, Type type, object? value,
            MemberInfo? member, ref int size) {
            // The result is ignored and elemType! is used below, so this relies on CanConvert
            // having accepted the type first.
            TryGetElementType(type, out Type? elemType);
            int bound = GetBound(member);
            IEnumerable? enumerable = value as IEnumerable;
            
            CdrSerializer.Align(ref size, 4); // 길이 프리픽스는 uint 경계
            size += 4;

            int count = 0;
            if (enumerable != null) {
                foreach (object? element in enumerable) {
                    // Stops at the same point as Bounded, so with bound 3 and 5 elements only 3
                    // are sized and written, keeping SizeOf in step with Write.
                    if (bound > 0 && count >= bound) break;
                    serializer.SizeOfValue(elemType!, element, null, ref size);
                    count++;
                }
            }
        }

        public void Write(CdrSerializer serializer, IBufferWriter<byte> buffer, Type type,
            object? value, MemberInfo? member, ref int position) {
            TryGetElementType(type, out Type? elemType);
            List<object?> items = Bounded(value, member);

            // The count written is the one after truncation, so the prefix always matches the
            // elements that follow.
            serializer.WriteUInt32(buffer, (uint)items.Count, ref position);
            foreach (object? element in items) {
                serializer.WriteValue(buffer, elemType!, element, null, ref position);
            }
        }

        public object? Read(CdrSerializer serializer, ReadOnlySequence<byte> buffer,
            Type type, object? existingValue, MemberInfo? member, ref int offset) {
            TryGetElementType(type, out Type? elemType);

            int count = (int)serializer.ReadUInt32(buffer, ref offset);
            // A uint above int.MaxValue turns negative after the cast and is rejected. A count
            // larger than the bytes left is also rejected: with 10 bytes remaining, a count of 11
            // throws.
            if (count < 0 || count > buffer.Length - offset)
                throw new InvalidDataException($"시퀀스 count가 유효하지 않습니다: {count}");

            int bound = GetBound(member);

            // Reading into an existing list replaces its contents instead of appending. Each
            // element is read with no existing value.
            IList list = existingValue as IList ?? CreateSequence(type, elemType!);
            list.Clear();

            for (int i = 0; i < count; i++) {
                object? e = serializer.ReadValue(buffer, elemType!, null, null, ref offset);
                // Elements past the bound are still read so the offset moves over them, but they
                // are discarded.
                if (bound <= 0 || i < bound)
                    list.Add(e);
            }

            return list;
        }

        /// <summary>
        /// Checks the type itself first, for when it is ISequence&lt;T&gt;, then its interfaces,
        /// taking the first match. A null result is cached too, so CanConvert stays false for that
        /// type.
        /// </summary>
        private static bool TryGetElementType(Type type, out Type? elementType) {
            elementType = ElementTypeCache.GetOrAdd(type, static t => {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(ISequence<>))
                    return t.GetGenericArguments()[0];
                
                foreach (Type iface in t.GetInterfaces()) {
                    if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(ISequence<>))
                        return iface.GetGenericArguments()[0];
                }
                
                return null;
            });

            return elementType != null;
        }

        /// <summary>
        /// Copies at most bound elements, or every element when bound is 0; a non-enumerable or
        /// null value gives an empty list and a written count of 0.
        /// </summary>
        private static List<object?> Bounded(object? value, MemberInfo? member) {
            List<object?> list = [];
            int bound = GetBound(member);
            if (value is IEnumerable enumerable) {
                foreach (object? element in enumerable) {
                    if (bound > 0 && list.Count >= bound)
                        break;
                    list.Add(element);
                }
            }

            return list;
        }

        /// <summary>
        /// Interface types are created as Rti.Types.Sequence of the element type, and concrete
        /// types by their parameterless constructor. A result that is not IList throws
        /// NotSupportedException.
        /// </summary>
        private static IList CreateSequence(Type type, Type elemType) {
            Type listType = type.IsInterface
                ? typeof(Rti.Types.Sequence<>).MakeGenericType(elemType)
                : type;

            return Activator.CreateInstance(listType) as IList
                ?? throw new NotSupportedException($"시퀀스 인스턴스를 생성할 수 없습니다: {type}");
        }
    }
}
