using System.Linq.Expressions;
using jalnodor.Core.Utilities.Validation;

namespace jalnodor.Core.FirmwareDataPack.Common;

public static class ValidationHelpers
{
    /// <summary>
    /// A null property is an error whose message is the format with the property's name as {0}.
    /// </summary>
    public static ValidationResult<T, ValidationError> RequireProperty<TObject, T>(
        TObject obj, Expression<Func<TObject, T>> property, string errorFormat)
    {
        var value = property.Compile()(obj);
        return value is not null
            ? value
            : ValidationResult<T, ValidationError>.Error(new ValidationError(string.Format(errorFormat, PropertyName(property))));
    }

    /// <summary>
    /// Both bounds are required, and min may not lie above max; errors of both bounds are given
    /// together.
    /// </summary>
    public static ValidationResult<(double min, double max), ValidationError> ValidateMinMax<TObject>(
        TObject obj, Expression<Func<TObject, double?>> min, Expression<Func<TObject, double?>> max)
    {
        var minValue = RequireProperty(obj, min, "Property '{0}' is required");
        var maxValue = RequireProperty(obj, max, "Property '{0}' is required");
        return minValue.Combine(maxValue).Bind(_ => minValue.Force() <= maxValue.Force()
            ? (minValue.Force()!.Value, maxValue.Force()!.Value)
            : ValidationResult<(double min, double max), ValidationError>.Error(new ValidationError(
                $"Property '{PropertyName(min)}' ({minValue.Force()}) cannot be greater than property '{PropertyName(max)}' ({maxValue.Force()})")));
    }

    private static string PropertyName(LambdaExpression property) => ((MemberExpression)property.Body).Member.Name;
}
