using System;
using System.Collections.Generic;

namespace jalnodor.Core.Utilities;

/// <summary>
/// Either a value (success) or an error. A plain value converts to a success.
/// </summary>
public sealed class Result<T, E>
{
    private readonly T Value;
    private readonly E ErrorValue;

    private Result(bool isSuccess, T value, E error)
    {
        IsSuccess = isSuccess;
        Value = value;
        ErrorValue = error;
    }

    public bool IsSuccess { get; }

    public static Result<T, E> Success(T value) => new(true, value, default!);

    public static Result<T, E> Error(E error) => new(false, default!, error);

    public static implicit operator Result<T, E>(T value) => Success(value);

    /// <summary>
    /// The value; throws when this is an error.
    /// </summary>
    public T Force() => IsSuccess ? Value : throw new InvalidOperationException($"Result is an error: {ErrorValue}");

    /// <summary>
    /// The error; throws when this is a success.
    /// </summary>
    public E ForceError() => IsSuccess ? throw new InvalidOperationException("Result is a success") : ErrorValue;

    /// <summary>
    /// The value; an error is thrown as an exception whose message is the error's text.
    /// </summary>
    public T Throw() => IsSuccess ? Value : throw new InvalidOperationException(ErrorValue?.ToString());

    public R Either<R>(Func<T, R> onSuccess, Func<E, R> onError) => IsSuccess ? onSuccess(Value) : onError(ErrorValue);

    public Result<U, E> Bind<U>(Func<T, Result<U, E>> func) => IsSuccess ? func(Value) : Result<U, E>.Error(ErrorValue);

    public Result<U, E> Map<U>(Func<T, U> func) => IsSuccess ? Result<U, E>.Success(func(Value)) : Result<U, E>.Error(ErrorValue);

    public Result<U, E> Select<U>(Func<T, U> func) => Map(func);

    public Result<T, F> MapError<F>(Func<E, F> func) => IsSuccess ? Result<T, F>.Success(Value) : Result<T, F>.Error(func(ErrorValue));

    public T DefaultValue(T defaultValue) => IsSuccess ? Value : defaultValue;

    public override string ToString() => IsSuccess ? $"Success({Value})" : $"Error({ErrorValue})";
}

public static class Result
{
    public static Result<U, E> Bind<T, U, E>(this Result<T, E> result, Func<T, Result<U, E>> func) => result.Bind(func);

    /// <summary>
    /// All values, or the first error. Enumeration stops at that error, so later items are not
    /// evaluated.
    /// </summary>
    public static Result<List<T>, E> Sequence<T, E>(this IEnumerable<Result<T, E>> results)
    {
        var values = new List<T>();
        foreach (var result in results)
        {
            if (!result.IsSuccess)
                return Result<List<T>, E>.Error(result.ForceError());
            values.Add(result.Force());
        }
        return values;
    }

    public static Result<List<U>, E> Traverse<T, U, E>(this IEnumerable<T> source, Func<T, Result<U, E>> func) =>
        source.Select(func).Sequence();
}
