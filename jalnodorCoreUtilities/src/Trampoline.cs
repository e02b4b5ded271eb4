using System;

namespace jalnodor.Core.Utilities;

/// <summary>
/// A step of a recursion that runs in a loop instead of on the stack: either done with a value,
/// or a continuation that gives the next step.
/// </summary>
internal abstract record Trampoline<T>
{
    internal sealed record Done(T Value) : Trampoline<T>;

    internal sealed record More(Func<Trampoline<T>> Next) : Trampoline<T>;

    public T Run()
    {
        var step = this;
        while (step is More more)
            step = more.Next();
        return ((Done)step).Value;
    }
}

internal static class Trampoline
{
    public static Trampoline<T> Done<T>(T value) => new Trampoline<T>.Done(value);

    public static Trampoline<T> Continue<T>(Func<Trampoline<T>> next) => new Trampoline<T>.More(next);
}
