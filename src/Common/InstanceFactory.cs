/*
 * Builds a deep copy of an object graph by reflection. Arrays are cloned and then filled element
 * by element. Other objects are created without running a constructor, and every instance field
 * along the base-type chain is copied recursively. A map keyed by reference records finished
 * copies, so shared and cyclic references resolve to one copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ElviLor.Enc.Common;

/// <summary>
/// 원본과 독립된 복사본(중첩 객체와 컬렉션까지)을 만듭니다.
/// </summary>
public static class InstanceFactory
{
    public static object CreateInstance<T>(Type type, object source) =>
        DeepCopy(source, type, new Dictionary<object, object>(ReferenceEqualityComparer.Instance))!;

    private static object? DeepCopy(object? source, Type type, Dictionary<object, object> copies)
    {
        // Primitives, enums, strings and decimals are returned as they are, without copying.
        if (source == null || type.IsPrimitive || type.IsEnum || source is string or decimal) return source;
        if (copies.TryGetValue(source, out var done)) return done;

        if (source is Array array)
        {
            var arrayCopy = (Array)array.Clone();
            // The copy is recorded before its elements are copied, so an element that refers back
            // to this array gets the same copy.
            copies[source] = arrayCopy;
            for (int i = 0; i < array.Length; i++)
            {
                var item = array.GetValue(i);
                arrayCopy.SetValue(DeepCopy(item, item?.GetType() ?? typeof(object), copies), i);
            }
            return arrayCopy;
        }

        var copy = RuntimeHelpers.GetUninitializedObject(type);
        if (!type.IsValueType) copies[source] = copy;

        for (var t = type; t != null; t = t.BaseType)
        {
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(source);
                // The runtime type of the value picks the copy, so a derived object held in a
                // base-typed field is copied whole.
                field.SetValue(copy, DeepCopy(value, value?.GetType() ?? field.FieldType, copies));
            }
        }
        return copy;
    }
}
