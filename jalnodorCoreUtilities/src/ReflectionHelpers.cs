/*
 * Resolves PropertyInfo from member-access expressions and lists all instance fields and
 * properties of a type, inherited ones first. Results are cached per type in immutable
 * dictionaries that are replaced atomically. The walk up the base-type chain is written in
 * continuation style: each step is wrapped in Trampoline.Continue, and Run drives the chain to its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace jalnodor.Core.Utilities;

public static class ReflectionHelpers
{
    /// <summary>
    /// One UnaryExpression is unwrapped, such as the Convert node around a value-type property in a
    /// lambda returning object. For x =&gt; x.A.B the result is B's property. Fields, method calls
    /// and other nodes throw ArgumentException.
    /// </summary>
    public static PropertyInfo GetPropertyInfoFromMemberExpression(Expression expression)
    {
        if (expression is UnaryExpression unaryExpression)
            expression = unaryExpression.Operand;
        if (expression is not MemberExpression memberExpression || memberExpression.Member is not PropertyInfo propertyInfo)
            throw new ArgumentException($"Expression '{expression}' is invalid.");
        return propertyInfo;
    }

    public static PropertyInfo GetPropertyInfoFromLambda(LambdaExpression expression)
    {
        return GetPropertyInfoFromMemberExpression(expression.Body);
    }

    /// <summary>
    /// ImmutableInterlocked.GetOrAdd swaps in a new dictionary atomically, and if two threads
    /// compute the same type, the first list stored is the one every caller gets.
    /// </summary>
    private static ImmutableDictionary<Type, IReadOnlyList<FieldInfo>> AllFieldInfos = new Dictionary<Type, IReadOnlyList<FieldInfo>>().ToImmutableDictionary();

    public static IReadOnlyList<FieldInfo> GetAllFields(this Type type)
    {
        return type.GetAllFieldsDeep().Run();
    }

    internal static Trampoline<IReadOnlyList<FieldInfo>> GetAllFieldsDeep(this Type type, Func<IReadOnlyList<FieldInfo>, Trampoline<IReadOnlyList<FieldInfo>>>? continuation = null)
    {
        // Without a caller-supplied continuation, the result ends the chain through
        // Trampoline.Done.
        continuation ??= Trampoline.Done;
        if (AllFieldInfos.TryGetValue(type, out var cached))
        {
            return Trampoline.Continue(() =>
            {
                return continuation(cached);
            });
        }
        // DeclaredOnly limits each level to its own fields. Private fields of base classes are
        // only reached by walking BaseType, because GetFields does not return them from the
        // derived type.
        var ownFields = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var baseType = type.BaseType;
        // Reached at the root of the hierarchy, where the type's own fields are the whole list.
        if (baseType == null)
        {
            return Trampoline.Continue(() =>
            {
                return continuation(ImmutableInterlocked.GetOrAdd(ref AllFieldInfos, type, ownFields));
            });
        }
        return Trampoline.Continue(() =>
        {
            // The base list is resolved first and the own fields are appended to it. For B : A,
            // with field a in A and b in B, the list is [a, b], and A's list is cached along the
            // way.
            return GetAllFieldsDeep(baseType, fieldsFromBaseType =>
            {
                var allFieldsOrdered = fieldsFromBaseType.Concat(ownFields).ToArray();
                return continuation(ImmutableInterlocked.GetOrAdd(ref AllFieldInfos, type, allFieldsOrdered));
            });
        });
    }

    private static ImmutableDictionary<Type, IReadOnlyList<PropertyInfo>> AllPropertyInfos = new Dictionary<Type, IReadOnlyList<PropertyInfo>>().ToImmutableDictionary();

    public static IReadOnlyList<PropertyInfo> GetAllProperties(this Type type)
    {
        return type.GetAllPropertiesDeep().Run();
    }

    internal static Trampoline<IReadOnlyList<PropertyInfo>> GetAllPropertiesDeep(this Type type, Func<IReadOnlyList<PropertyInfo>, Trampoline<IReadOnlyList<PropertyInfo>>>? continuation = null)
    {
        continuation ??= Trampoline.Done;
        if (AllPropertyInfos.TryGetValue(type, out var cached))
        {
            return Trampoline.Continue(() =>
            {
                return continuation(cached);
            });
        }
        // Each level lists its own declarations, so a property overridden in a derived class
        // appears once for each level that declares it.
        var ownProperties = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var baseType = type.BaseType;
        if (baseType == null)
        {
            return Trampoline.Continue(() =>
            {
                return continuation(ImmutableInterlocked.GetOrAdd(ref AllPropertyInfos, type, ownProperties));
            });
        }
        return Trampoline.Continue(() =>
        {
            return GetAllPropertiesDeep(baseType, propertiesFromBaseType =>
            {
                // Base-type properties come first, so the order runs from base to derived, as it
                // does for fields.
                var allPropertiesOrdered = propertiesFromBaseType.Concat(ownProperties).ToArray();
                return continuation(ImmutableInterlocked.GetOrAdd(ref AllPropertyInfos, type, allPropertiesOrdered));
            });
        });
    }
}
