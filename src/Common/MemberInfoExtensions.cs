using System;
using System.Reflection;

namespace ElviLor.Enc.Common;

/// <summary>
/// Reads and writes fields and properties through their <see cref="MemberInfo"/>.
/// </summary>
public static class MemberInfoExtensions
{
    public static object? GetValue(this MemberInfo member, object? target) => member switch
    {
        FieldInfo field => field.GetValue(target),
        PropertyInfo property => property.GetValue(target),
        _ => throw new NotSupportedException($"Not a field or property: {member}"),
    };

    public static void SetValue(this MemberInfo member, object? target, object? value) =>
        member.SetValue(target, value, null);

    /// <summary>
    /// Stores <paramref name="value"/>, converting a convertible value of another type with
    /// <paramref name="provider"/>. A property without a setter is left as it is.
    /// </summary>
    public static void SetValue(this MemberInfo member, object? target, object? value, IFormatProvider? provider)
    {
        var type = member.GetActualType();
        if (value is IConvertible && !type.IsInstanceOfType(value))
            value = Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, provider);
        switch (member)
        {
            case FieldInfo field: field.SetValue(target, value); break;
            case PropertyInfo property: if (property.CanWrite) property.SetValue(target, value); break;
            default: throw new NotSupportedException($"Not a field or property: {member}");
        }
    }

    /// <summary>The declared type of a field or property.</summary>
    public static Type GetActualType(this MemberInfo member) => ElviLor.Enc.Net.CdrSerializer.GetMemberType(member);
}
