/*
 * Builds a case-insensitive lookup from type names to a pair of the type and a "library::TypeName"
 * profile string. Only types from the loaded assemblies that implement IEquatable of themselves,
 * and whose short name is among the profiles QosResolver returns for the library, are kept.
 * Initialize scans once under a lock and then swaps in a freshly built dictionary. TryResolveType
 * and GetTypes read whichever dictionary is current, without locking. Refresh clears the done flag
 * so that Initialize rebuilds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ElviLor.Enc.Net;

public static class DDSTypeResolver
{
    /// <summary>
    /// Marked volatile because readers take no lock and must see the dictionary reference
    /// Initialize swaps in; once published, a dictionary is not modified again.
    /// </summary>
    private static volatile ConcurrentDictionary<string, (Type, string)> typeCache = new(StringComparer.OrdinalIgnoreCase);

    private static readonly object lockObject = new();

    private static bool isInitialized = false;
    public static void Initialize(string libraryName)
    {
        // Profiles are fetched before the lock, so a call that finds the resolver already
        // initialized still pays for this lookup and then discards it.
        var profiles = QosResolver.GetProfiles(libraryName).ToHashSet();

        lock (lockObject)
        {
            // A later call with a different libraryName is ignored until Refresh clears the flag.
            if (isInitialized) return;

            var cache = new ConcurrentDictionary<string, (Type, string)>(StringComparer.OrdinalIgnoreCase);

            foreach (var (typeName, type) in GetAllEquatableTypes())
            {
                // full name 키 등록
                if (!string.IsNullOrEmpty(typeName) && profiles.Contains(type.Name))
                {
                    cache[typeName] = (type, libraryName + "::" + type.Name);
                }

                // The short name is added only after the full name was accepted, and only if no
                // earlier type claimed it: with A.Foo and B.Foo both in the profiles, both full
                // names are keys, but "Foo" maps to whichever was scanned first.
                if (cache.ContainsKey(typeName) && !cache.ContainsKey(type.Name))
                {
                    cache[type.Name] = (type, libraryName + "::" + type.Name);
                }
            }

            // Publishing only the finished dictionary means readers see either the old map or the
            // complete new one, never a partial one.
            typeCache = cache;
            isInitialized = true; // ✅ 초기화 완료
        }
    }

    public static bool TryResolveType(string typeName, out (Type MsgType, string QosProfile) value)
    {
        return typeCache.TryGetValue(typeName, out value);
    }

    public static IEnumerable<string> GetTypes()
    {
        return typeCache.Keys;
    }

    public static void Refresh(string libraryName)
    {
        lock (lockObject)
        {
            // Readers keep using the old dictionary until Initialize replaces it.
            isInitialized = false;
        }
        Initialize(libraryName); // 다시 로딩
    }

    /// <summary>
    /// 주어진 Assembly에서 IEquatable&lt;T&gt;를 구현한 타입만 이름과 함께 반환합니다.
    /// </summary>
    /// <param name="assembly">스캔할 어셈블리</param>
    /// <returns>이름과 타입 튜플 목록</returns>
    private static IEnumerable<(string TypeName, Type Type)> GetEquatableTypes(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        Type?[] types;
        // A type whose dependency cannot be loaded is left out; the other types still count.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }

        foreach (var type in types.OfType<Type>())
        {
            if (IsEquatableType(type))
            {
                yield return (type.FullName ?? type.Name, type);
            }
        }
    }

    /// <summary>
    /// 현재 AppDomain에 로드된 모든 어셈블리에서 IEquatable 타입들을 수집합니다.
    /// </summary>
    private static IEnumerable<(string TypeName, Type Type)> GetAllEquatableTypes()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            foreach (var typePair in GetEquatableTypes(assembly))
            {
                yield return typePair;
            }
        }
    }

    /// <summary>
    /// 주어진 타입이 IEquatable&lt;T&gt;를 구현했는지 검사합니다.
    /// </summary>
    private static bool IsEquatableType(Type? type)
    {
        // Only IEquatable whose argument is the type itself counts: Foo : IEquatable<Foo>
        // qualifies, but Foo : IEquatable<Bar> does not, and neither does a class that only
        // inherits IEquatable<Base> from its base.
        return type is { IsAbstract: false, IsInterface: false }
               && type.GetInterfaces().Any(i => i is { IsGenericType: true }
                                                 && i.GetGenericTypeDefinition() == typeof(IEquatable<>)
                                                 && i.GetGenericArguments()[0] == type);
    }
}
