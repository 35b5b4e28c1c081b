/*
 * Builds a case-insensitive map from type names to CLR types, each paired with a library-qualified
 * name. Initialize scans every loaded assembly for concrete types that implement IEquatable of
 * themselves, keeps those whose short name appears among the names QosResolver.GetProfiles returns
 * for the library, and stores each one under its full name and, when that key is free, under its
 * short name. Every read and write of the map takes one lock, and Initialize does its work only
 * once until Refresh clears the flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElviLor.Enc.Net;
using ElviLor.Enc.Net.Extensions;
using ElviLor.Enc.Net.Transport.DDS;

namespace ElviLor.Enc;

public static class DDSTypeResolver
{
    private static IEnumerable<(string Key, Type Type)> GetEquatableTypes(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly, nameof(assembly));
        Type?[] types;
        // A type whose dependency cannot be loaded is left out; the other types still count.
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types; }
        foreach (var type in types.OfType<Type>())
        {
            if (IsEquatableType(type))
                yield return (type.FullName ?? type.Name, type);
        }
    }
    private static IEnumerable<(string Key, Type Type)> GetAllEquatableTypes()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            foreach (var (Key, Type) in GetEquatableTypes(assembly))
                yield return (Key, Type);
        }
    }

    private static bool IsEquatableType(Type type)
    {
        if (type == null || type.IsAbstract || type.IsInterface)
            return false;
        // Matches only self-equatable types: a class Foo that implements IEquatable<Foo>
        // qualifies, but one that implements only IEquatable<Bar> does not.
        return type.GetInterfaces().Any(i =>
            i.IsGenericType &&
            i.GetGenericTypeDefinition() == typeof(IEquatable<>) &&
            i.GetGenericArguments()[0] == type);
    }

    public static void Initialize(string libraryName)
    {
        // The profile names are fetched before taking the lock.
        var profileSet = QosResolver.GetProfiles(libraryName).ToHashSet();
        lock (lockObject)
        {
            // Later calls return here even when given a different libraryName; only Refresh
            // rebuilds the cache.
            if (isInitialized) return;
            typeCache.Clear();
            foreach (var (Key, Type) in GetAllEquatableTypes())
            {
                if (!string.IsNullOrEmpty(Key) && profileSet.Contains(Type.Name))
                {
                    // The profile is matched by the short name, but the entry is stored under the
                    // full name, with a value such as "Lib::Ns.Foo".
                    typeCache[Key] = (Type, $"{libraryName}::{Key}");
                }
                var TypeName = Type.Name;
                // The short-name alias is added only for types already cached, and the first type
                // to claim a short name keeps it, so two types named Foo in different namespaces
                // resolve to whichever was scanned first.
                if (typeCache.ContainsKey(Key) && !typeCache.ContainsKey(TypeName))
                {
                    typeCache[TypeName] = (Type, $"{libraryName}::{Key}");
                }
            }

            isInitialized = true;
        }
    }

    public static bool TryResolveType(string typeName, out (Type Type, string LibName) value)
    {
        // Read under the lock that Initialize and Refresh hold while they clear and refill the cache.
        lock (lockObject)
        {
            if (!typeCache.TryGetValue(typeName, out value))
            {
                return false;
            }
            return true;
        }
    }
    private static readonly Dictionary<string, (Type Type, string LibName)> typeCache = new(StringComparer.OrdinalIgnoreCase);
    private static bool isInitialized = false;
    private static readonly object lockObject = new();

    public static IEnumerable<string> GetTypes()
    {
        // Returns a copy of the keys, so callers can enumerate it while the cache is being
        // refilled.
        lock (lockObject) return typeCache.Keys.ToArray();
    }


    public static void Refresh(string libraryName)
    {
        lock (lockObject)
        {
            isInitialized = false;
            // Monitor locks are reentrant, so Initialize can take lockObject again on this same
            // thread, and the clear and refill happen with no gap another thread could observe.
            Initialize(libraryName);
        }
    }
}
