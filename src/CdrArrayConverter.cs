/*
 * Serializes one-dimensional arrays as a fixed run of elements with no length prefix, handing each
 * element to the CdrSerializer. SizeOf, Write and Read all take their element count from
 * GetDeclaredLength, so the size, the bytes written and the bytes read agree when both ends see
 * the same declaration. Slots missing from a short value are filled with DefaultElement, and
 * elements past the declared length are dropped. Lengths found from a member's initial value are
 * cached per member in a static dictionary shared by all instances.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Rti.Types.Dynamic;

namespace ElviLor.Enc.Net;

/// <summary>
/// Omg(dynamic) 배열 a[] 컨버터(MemberKindEx.ArrayKind).
/// 크기가 고정이고 요소를 순서대로 담습니다(길이 프리픽스 없음).
/// 총 크기는 기본 DDS 규칙에 따라 요소 정렬을 반영하고, 끝에는 정렬용 패딩을 두지 않습니다.
/// </summary>
public sealed class CdrArrayConverter : ICdrMemberConverter {
    /// <summary>
    /// Holds the array length read from each member's initial value; a result of 0 is cached too,
    /// so such a member keeps falling back to the runtime array length.
    /// </summary>
    private static readonly ConcurrentDictionary<MemberInfo, int>
        DeclaredLengthCache = new();

    public bool CanConvert(Type type, MemberInfo? member) {
        return type.IsArray && type.GetArrayRank() == 1;
    }

    public void SizeOf(CdrSerializer serializer, Type type, object? value,
        MemberInfo? member, ref int size) {
        Type elemType = type.GetElementType()!;
        Array? arr = value as Array;
        int len = GetDeclaredLength(arr, member);

        // Loops over the declared length, not arr.Length: with a declared length of 4, a value of
        // 2 elements sizes slots 0 and 1 from the value and slots 2 and 3 from DefaultElement,
        // while a value of 6 elements sizes only the first 4.
        for (int i = 0; i < len; i++) {
            object? e = arr is not null && i < arr.Length ? arr.GetValue(i) : DefaultElement(elemType);
            serializer.SizeOfValue(elemType, e, null, ref size);
        }
    }

    public void Write(CdrSerializer serializer, IBufferWriter<byte> buffer, Type type,
        object? value, MemberInfo? member, ref int position) {
        Type elemType = type.GetElementType()!;
        Array? arr = value as Array;
        int len = GetDeclaredLength(arr, member);

        for (int i = 0; i < len; i++) {
            object? e = arr is not null && i < arr.Length ? arr.GetValue(i) : DefaultElement(elemType);
            serializer.WriteValue(buffer, elemType, e, null, ref position);
        }
    }

    public object? Read(CdrSerializer serializer, ReadOnlySequence<byte> buffer,
        Type type, object? existingValue, MemberInfo? member, ref int offset) {
        Type elemType = type.GetElementType()!;
        Array? arr = existingValue as Array;
        int len = GetDeclaredLength(arr, member);

        // The existing array is reused only when its length matches; otherwise a new one is made,
        // whose reference-type slots start as null.
        if (arr is null || arr.Length != len)
            arr = Array.CreateInstance(elemType, len);

        for (int i = 0; i < len; i++) {
            object? current = arr.GetValue(i);
            object? read = serializer.ReadValue(buffer, elemType, current, null, ref offset);
            arr.SetValue(read, i);
        }

        return arr;
    }

    /// <summary>
    /// Resolves the length in priority order: a positive MarshalAs ByValArray SizeConst, then the
    /// length of the member's value on the instance BinaryUtil.InstanceOf gives for the declaring
    /// type, then the runtime array's length.
    /// </summary>
    private static int GetDeclaredLength(Array? value, MemberInfo? member) {
        if (member is not null) {
            MarshalAsAttribute? marshalAs = member.GetCustomAttribute<MarshalAsAttribute>();
            if (marshalAs is { Value: UnmanagedType.ByValArray, SizeConst: > 0 })
                return marshalAs.SizeConst;

            int len = DeclaredLengthCache.GetOrAdd(member, static m => {
                object? owner = m.DeclaringType is null ? null : BinaryUtil.InstanceOf(m.DeclaringType);
                return owner is not null && m.GetValue(owner) is Array declaredArray ? declaredArray.Length : 0;
            });

            if (len > 0)
                return len;
        }

        // Elements passed down with a null member land here, so their length is the runtime
        // array's, and a null array yields 0 elements.
        return value?.Length ?? 0;
    }

    // 저장된 배열을 길이에 맞춰 복원할 때 새 슬롯에 넣을 기본값
    // - 값 타입: 기본값(0/0.0/false). 요소를 읽으면 실제 값으로 갱신.
    // - 문자열: null 대신 빈 문자열(직렬화 대상).
    // - 클래스: new()로 할당 생성(읽어들인 요소가 없을 때 null 역참조를 방지).
    private static object? DefaultElement(Type elemType) {
        if (elemType.IsValueType) return Activator.CreateInstance(elemType);
        if (elemType == typeof(string)) return string.Empty;
        return BinaryUtil.InstanceOf(elemType);
    }
}
