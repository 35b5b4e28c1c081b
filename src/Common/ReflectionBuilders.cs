/*
 * Finds a method or constructor by reflection and invokes it, using a runtime type plus type
 * arguments, parameter types and binding flags collected through chained calls. Each setter in
 * ReflectionBuilder returns the derived builder through the self-referencing TSelf parameter, so a
 * chain keeps its concrete type. Lookup runs only when Invoke or Create is called, and exceptions
 * thrown by the target come out unwrapped because of DoNotWrapExceptions.
 */
using System;
using System.Linq;
using System.Reflection;

namespace ElviLor.Enc.Common;

/// <summary>
/// 런타임 Type으로 제네릭을 닫고 호출 대상을 찾는 플루언트 빌더의 공통 부분
/// </summary>
public abstract class ReflectionBuilder<TSelf> where TSelf : ReflectionBuilder<TSelf>
{
    /// <summary>
    /// Empty by default, so only non-generic methods match and a generic type definition cannot be
    /// closed until Generic is called.
    /// </summary>
    protected Type[] GenericTypes { get; private set; } = Type.EmptyTypes;
    protected Type[] ArgumentTypes { get; private set; } = Type.EmptyTypes;
    /// <summary>
    /// Defaults to public instance members, so static targets need BindingFlags with Static. The
    /// enum is written fully qualified because this class's BindingFlags method hides the type name
    /// inside it.
    /// </summary>
    protected BindingFlags Flags { get; private set; } = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;

    public TSelf Generic(params Type[] types) { GenericTypes = types; return (TSelf)this; }

    public TSelf Arguments(params Type[] types) { ArgumentTypes = types; return (TSelf)this; }

    public TSelf BindingFlags(BindingFlags flags) { Flags = flags; return (TSelf)this; }
}

public static class MethodBuilderFactory
{
    public static MethodBuilder Create(Type declaringType, string methodName) => new(declaringType, methodName);
}

public sealed class MethodBuilder(Type declaringType, string methodName) : ReflectionBuilder<MethodBuilder>
{
    private object? _instance;

    public MethodBuilder Instance(object instance) { _instance = instance; return this; }

    public TResult Invoke<TResult>(params object?[] args)
    {
        // A candidate must have as many generic parameters as GenericTypes holds, and generic
        // definitions are closed before their parameter types are compared exactly with
        // ArgumentTypes. For example, Foo<T>(T) with Generic(typeof(int)) and
        // Arguments(typeof(int)) matches as Foo<int>(int). The first match in GetMethods order
        // wins.
        var method = declaringType.GetMethods(Flags)
            .Where(m => m.Name == methodName && m.GetGenericArguments().Length == GenericTypes.Length)
            .Select(m => m.IsGenericMethodDefinition ? m.MakeGenericMethod(GenericTypes) : m)
            .FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(ArgumentTypes))
            ?? throw new MissingMethodException(declaringType.FullName, methodName);

        return (TResult)method.Invoke(_instance, System.Reflection.BindingFlags.DoNotWrapExceptions, null, args, null)!;
    }
}

public static class ConstructorBuilderFactory
{
    public static ConstructorBuilder Create(Type type) => new(type);
}

public sealed class ConstructorBuilder(Type type) : ReflectionBuilder<ConstructorBuilder>
{
    public object Create(params object?[] args)
    {
        // A generic definition is closed with GenericTypes, while an already closed or non-generic
        // type ignores them.
        var closedType = type.IsGenericTypeDefinition ? type.MakeGenericType(GenericTypes) : type;
        var constructor = closedType.GetConstructor(Flags, null, ArgumentTypes, null)
            ?? throw new MissingMethodException(closedType.FullName, ".ctor");

        return constructor.Invoke(System.Reflection.BindingFlags.DoNotWrapExceptions, null, args, null);
    }
}
