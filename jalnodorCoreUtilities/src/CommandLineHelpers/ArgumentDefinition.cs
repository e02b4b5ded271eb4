using System.Linq.Expressions;
using System.Reflection;

namespace jalnodor.Core.Utilities.CommandLineHelpers;

/// <summary>
/// Represents a command-line argument with various options and requirements.
/// </summary>
/// <param name="Argument">The name of the argument.</param>
/// <param name="IsRequired">Is this argument required to be present?</param>
/// <param name="DefaultValue">The default value for this argument.</param>
/// <param name="RequiredIf">Link to another argument: makes this one required if the other argument has RequiredIfValue.</param>
/// <param name="RequiredIfValue">If RequiredIf is not null, makes this argument required if RequiredIf has this value.</param>
public record ArgumentDefinition(string Argument, bool IsRequired = false, string? DefaultValue = null,
    ArgumentDefinition? RequiredIf = null, string? RequiredIfValue = null)
{
    /// <summary>
    /// Gets or sets the property information for the argument.
    /// </summary>
    public PropertyInfo PropertyInfo { get; set; } = null!;

    /// <summary>
    /// Determines if the argument is set in the given argument set.
    /// </summary>
    /// <param name="arguments">The argument set.</param>
    /// <returns>True if the argument is set, otherwise false.</returns>
    protected virtual bool IsSet(object arguments)
    {
        // Only null counts as unset, so an empty string counts as set.
        return PropertyInfo.GetValue(arguments) != null;
    }

    /// <summary>
    /// Sets the value of the argument in the given argument set.
    /// </summary>
    /// <param name="arguments">The argument set.</param>
    /// <param name="value">The value to set.</param>
    public virtual void Set(object arguments, string value)
    {
        PropertyInfo.SetValue(arguments, value);
    }

    /// <summary>
    /// Maps the argument to a property in the given argument set.
    /// </summary>
    /// <typeparam name="T1">The type of the argument set.</typeparam>
    /// <param name="propertyExpression">The expression representing the property.</param>
    /// <returns>The mapped argument definition.</returns>
    public ArgumentDefinition Map<T1>(Expression<Func<T1, string>> propertyExpression)
    {
        // This must run before IsSet or Set, on this definition and on any RequiredIf target,
        // because PropertyInfo starts null.
        PropertyInfo = ReflectionHelpers.GetPropertyInfoFromLambda(propertyExpression);
        return this;
    }

    /// <summary>
    /// Checks and sets the default value if the argument is not set.
    /// </summary>
    /// <param name="arguments">The argument set.</param>
    /// <returns>A result indicating success or failure.</returns>
    public Result<Unit, string> CheckAndSetDefaultValueIfUnset(object? arguments)
    {
        var isSet = IsSet(arguments!);

        // The default is applied before any requirement check and returns at once, so an argument
        // with a default never reports as missing, even when IsRequired or RequiredIf is set.
        if (DefaultValue != null && !isSet)
        {
            Set(arguments!, DefaultValue);
            return new Unit();
        }

        if (IsRequired && !isSet)
        {
            return Result<Unit, string>.Error($"Argument {Argument} was not set");
        }

        if (RequiredIf is not null)
        {
            if (RequiredIf.IsSet(arguments!) && !isSet)
            {
                // A null RequiredIfValue means any value of the other argument makes this one
                // required.
                if (RequiredIfValue is null)
                {
                    return Result<Unit, string>.Error($"Argument {Argument} was not set");
                }

                // This is reached only when the other argument is non-null. The match uses the
                // current culture and ignores case.
                if (string.Equals(RequiredIfValue, RequiredIf.PropertyInfo.GetValue(arguments!)?.ToString(),
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    return Result<Unit, string>.Error($"Argument {Argument} was not set");
                }
            }
        }

        return new Unit();
    }
}
