using System.Collections.Concurrent;

namespace ElviLor.Enc.Net
{
    /// <summary>등록된 논제네릭 타입에 대해 제네릭 인스턴스 타입을 생성하는 헬퍼.</summary>
    internal static class GenericTypeHelper
    {
        // non-generic 타입 → open generic TypeDef 등록 테이블
        private static readonly ConcurrentDictionary<Type, Type> _genericTypeTable = new(new Dictionary<Type, Type>
        {
            { typeof(DdsTopic), typeof(DdsTopic<>) },
            { typeof(DdsWriter), typeof(DdsWriter<>) },
            { typeof(DdsReader), typeof(DdsReader<>) }
        });

        /// <summary>논제네릭 타입 → 제네릭 타입 정의 매핑을 등록. (새로 등록되면 true, 이미 등록되었거나 인수가 올바르지 않으면 false)</summary>
        public static bool RegisterGenericType(Type nonGenericType, Type genericTypeDefinition)
        {
            // The mapping key must be a closed or non-generic type, and the value an open
            // definition such as DdsTopic<>.
            if (genericTypeDefinition == null || !genericTypeDefinition.IsGenericTypeDefinition
                || nonGenericType == null || nonGenericType.IsGenericTypeDefinition)
            {
                return false;
            }
            // The first registration wins: a second one for the same key returns false and leaves
            // the existing mapping in place.
            return _genericTypeTable.TryAdd(nonGenericType, genericTypeDefinition);
        }

        /// <summary>등록된 논제네릭 타입의 제네릭 인스턴스 타입 생성</summary>
        public static Type MakeGenericType(Type nonGenericType, params Type[] typeArguments)
        {
            ArgumentNullException.ThrowIfNull(nonGenericType);
            ArgumentNullException.ThrowIfNull(typeArguments);
            // Every registered definition needs at least one argument, and an empty array is
            // rejected here before reflection does so itself.
            if (typeArguments.Length == 0)
            {
                throw new ArgumentException("타입 인수가 필요합니다.", nameof(typeArguments));
            }
            if (_genericTypeTable.TryGetValue(nonGenericType, out var genericType))
            {
                // Throws when the count or the constraints of the arguments do not fit the
                // definition.
                return genericType.MakeGenericType(typeArguments);
            }
            // 등록되지 않은 타입은 예외를 던진다.
            throw new InvalidOperationException(
                "등록되지 않은 제네릭 타입입니다: " + nonGenericType.FullName + ". RegisterGenericType로 등록해 주세요.");
        }
    }
}
