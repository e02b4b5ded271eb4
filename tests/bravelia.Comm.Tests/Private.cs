/*
 * Reaches methods, constructors and fields by name with every binding flag set, and lets their
 * exceptions through unwrapped.
 */
using System.Reflection;

namespace bravelia.Comm.Tests;

/// <summary>The wrappers' rules sit in private members; these reach them without the native drivers.</summary>
internal static class Private
{
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                                     BindingFlags.Instance | BindingFlags.DoNotWrapExceptions;

    /// <summary>
    /// Static methods only, since the target is null. A method matches only when its parameter
    /// types equal the arguments' runtime types, so no argument can be null, and Single throws when
    /// no overload fits or several do.
    /// </summary>
    public static object? Call(Type type, string method, params object[] args) =>
        type.GetMethods(Any).Single(m => m.Name == method && m.GetParameters().Select(p => p.ParameterType)
                .SequenceEqual(args.Select(a => a.GetType())))
            .Invoke(null, Any, null, args, null);

    public static object New(Type type, params object[] args) => Activator.CreateInstance(type, Any, null, args, null)!;

    /// <summary>
    /// A Type target reads a static field, and any other target reads an instance field of its
    /// runtime type.
    /// </summary>
    public static object? Get(object target, string field) => target is Type type
        ? type.GetField(field, Any)!.GetValue(null)
        : target.GetType().GetField(field, Any)!.GetValue(target);
}
