/*
 * Holds either a value or an immutable list of errors, and success means only that the list is
 * empty. The static class adds the combinators as extension methods. Map, Bind and SelectMany stop
 * at the first failure, while Apply, Combine and Sequence concatenate the errors of every input.
 * Each combinator checks IsSuccess before calling Force, so Force never throws inside them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace jalnodor.Core.Utilities.Validation;

/// <summary>
/// Either a value or a list of errors. Unlike Result, Apply and Combine gather the errors of both
/// sides; Bind stops at the first failing step.
/// </summary>
public sealed class ValidationResult<T, E>
{
    /// <summary>
    /// On failure this holds default, so read it only through Force.
    /// </summary>
    private readonly T Value;

    private ValidationResult(T value, ImmutableList<E> errors)
    {
        Value = value;
        Errors = errors;
    }

    public ImmutableList<E> Errors { get; }

    public bool IsSuccess => Errors.IsEmpty;

    public static ValidationResult<T, E> Success(T value) => new(value, ImmutableList<E>.Empty);

    public static ValidationResult<T, E> Error(E error) => new(default!, ImmutableList.Create(error));

    /// <summary>
    /// An empty list here gives a result whose IsSuccess is true and whose Force returns default.
    /// </summary>
    public static ValidationResult<T, E> Error(ImmutableList<E> errors) => new(default!, errors);

    /// <summary>
    /// Lets a method returning ValidationResult return a plain value, and Map relies on this to
    /// wrap the result of func.
    /// </summary>
    public static implicit operator ValidationResult<T, E>(T value) => Success(value);

    /// <summary>
    /// Errors are joined with "; ", so a failure with errors a and b reads "Validation failed: a;
    /// b".
    /// </summary>
    public T Force() => IsSuccess ? Value : throw new InvalidOperationException($"Validation failed: {string.Join("; ", Errors)}");

    public override string ToString() => IsSuccess ? $"Success({Value})" : $"Error({string.Join("; ", Errors)})";
}

public static class ValidationResult
{
    public static ValidationResult<U, E> Map<T, U, E>(this ValidationResult<T, E> result, Func<T, U> func) =>
        result.IsSuccess ? func(result.Force()) : ValidationResult<U, E>.Error(result.Errors);

    public static ValidationResult<U, E> Map<T, U, E>(Func<T, U> func, ValidationResult<T, E> result) => result.Map(func);

    public static ValidationResult<U, E> Select<T, U, E>(this ValidationResult<T, E> result, Func<T, U> func) => result.Map(func);

    public static ValidationResult<U, E> Bind<T, U, E>(this ValidationResult<T, E> result, Func<T, ValidationResult<U, E>> func) =>
        result.IsSuccess ? func(result.Force()) : ValidationResult<U, E>.Error(result.Errors);

    /// <summary>
    /// Lets LINQ query syntax chain validations: the second step runs only when the first succeeds,
    /// and project receives both values.
    /// </summary>
    public static ValidationResult<V, E> SelectMany<T, U, V, E>(this ValidationResult<T, E> result,
        Func<T, ValidationResult<U, E>> bind, Func<T, U, V> project) =>
        result.Bind(t => bind(t).Map(u => project(t, u)));

    /// <summary>
    /// Applies the wrapped function to the wrapped argument; the errors of both are kept.
    /// </summary>
    public static ValidationResult<U, E> Apply<T, U, E>(this ValidationResult<Func<T, U>, E> func, ValidationResult<T, E> argument) =>
        func.IsSuccess && argument.IsSuccess
            ? func.Force()(argument.Force())
            : ValidationResult<U, E>.Error(func.Errors.AddRange(argument.Errors));

    /// <summary>
    /// Keeps the second value when both succeed; otherwise the errors of both.
    /// </summary>
    public static ValidationResult<U, E> Combine<T, U, E>(this ValidationResult<T, E> first, ValidationResult<U, E> second) =>
        first.IsSuccess && second.IsSuccess ? second : ValidationResult<U, E>.Error(first.Errors.AddRange(second.Errors));

    /// <summary>
    /// func is called only on failure, and it receives the whole error list at once.
    /// </summary>
    public static ValidationResult<T, F> MapErrors<T, E, F>(this ValidationResult<T, E> result, Func<ImmutableList<E>, ImmutableList<F>> func) =>
        result.IsSuccess ? result.Force() : ValidationResult<T, F>.Error(func(result.Errors));

    public static T DefaultValue<T, E>(this ValidationResult<T, E> result, T defaultValue) =>
        result.IsSuccess ? result.Force() : defaultValue;

    /// <summary>
    /// All values in order, or the errors of every failing item.
    /// </summary>
    public static ValidationResult<List<T>, E> Sequence<T, E>(this IEnumerable<ValidationResult<T, E>> results)
    {
        // The list is built once, so the source is enumerated a single time. Unlike
        // Result.Sequence, every item is evaluated even after a failure.
        var list = results.ToList();
        // Errors keep item order: for items Success(1), Error(a) and Error([b, c]) the result is
        // Error([a, b, c]).
        var errors = list.SelectMany(r => r.Errors).ToImmutableList();
        return errors.IsEmpty ? list.Select(r => r.Force()).ToList() : ValidationResult<List<T>, E>.Error(errors);
    }

    /// <summary>
    /// This is a plain static method, not an extension, so it is called as
    /// ValidationResult.Traverse(source, func).
    /// </summary>
    public static ValidationResult<List<U>, E> Traverse<T, U, E>(IEnumerable<T> source, Func<T, ValidationResult<U, E>> func) =>
        source.Select(func).Sequence();
}
