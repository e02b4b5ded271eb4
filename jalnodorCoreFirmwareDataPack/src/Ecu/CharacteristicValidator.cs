/*
 * Validates one parsed characteristic definition and turns it into a typed
 * CharacteristicDefinition. Validate checks the shared properties through the base class, requires
 * that exactly one of five type branches is set, and dispatches to the private validator for that
 * branch. Each validator uses Map to lift a constructor over the validated common properties into
 * a function, then uses Apply to feed that function the type-specific part. Enum blocks reuse the
 * enum validation and rewrap its result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities.Validation;
using static jalnodor.Core.FirmwareDataPack.Common.ValidationHelpers;
using jalnodor.Core.Utilities;

namespace jalnodor.Core.FirmwareDataPack.Ecu;

/// <summary>
/// Validator for a single characteristic's JSON. The JSON and the sort order are handed to the base
/// class, which provides RequireCharacteristicProperty and ValidateCommonProperties.
/// </summary>
public class CharacteristicValidator : CharacteristicValidatorBase<CharacteristicDefinitionJson>
{
    public CharacteristicValidator(CharacteristicDefinitionJson json, int sortOrder) : base(json, sortOrder)
    {
    }
    
    public ValidationResult<CharacteristicDefinition, ValidationError> Validate()
    {
        // The type property is required first. Bind counts the non-null branches: none gives "must
        // be specified", two or more (for example NUMBER and TEXT) gives the duplicate error, and
        // only a count of 1 reaches the dispatch below.
        var type = RequireCharacteristicProperty(x => x.type)
            .Bind(type => (new[] { type.NUMBER != null, type.TEXT != null, type.VALUE_BLOCK != null, type.ENUM != null, type.ENUM_BLOCK != null }).Count(b => b) switch
                {
                    0 => ValidationResult<CharacteristicTypeJson, ValidationError>.Error(new ValidationError("Characteristic type must be specified")),
                    1 => type,
                    _ => ValidationResult<CharacteristicTypeJson, ValidationError>.Error(new ValidationError("Duplicate type definitions are not allowed"))
                })
            .Bind(type => type.NUMBER is not null
                ? ValidateNumberCharacteristic(type.NUMBER)
                : type.TEXT is not null
                    ? ValidateTextCharacteristic(type.TEXT)
                    : type.VALUE_BLOCK is not null
                        ? ValidateValueBlockCharacteristic(type.VALUE_BLOCK)
                        : type.ENUM is not null
                            ? ValidateEnumCharacteristic(type.ENUM)
                            : type.ENUM_BLOCK is not null
                                ? ValidateEnumBlockCharacteristic(type.ENUM_BLOCK)
                                : ValidationResult<CharacteristicDefinition, ValidationError>.Error(new ValidationError("Characteristic type must be specified"))
            );
        // ValidateCommonProperties is evaluated here even when type selection failed. On success
        // the typed definition is the value returned.
        return ValidationResult.Combine(ValidateCommonProperties(), type);
    }

    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateValueBlockCharacteristic(ValueBlockTypeJson typeJson)
    {
        // A value block becomes a NumberArray. It carries a min/max range and a parsed format, but
        // unlike a plain number it has no unit.
        return ValidationResult.Apply(
            ValidationResult.Map<CommonProperties, Func<(double min, double max), CharacteristicDefinition>, ValidationError>(ValidateCommonProperties(), (CommonProperties commonProperties) =>
            {
                return ((double min, double max) minAndMax) =>
                    new CharacteristicDefinition.NumberArray(commonProperties, minAndMax.min, minAndMax.max, NumberFormatParser.Parse(typeJson.format));
            }),
            ValidationHelpers.ValidateMinMax(typeJson, x => x.min, x => x.max));
    }

    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateTextCharacteristic(TextTypeJson typeJson)
    {
        // Text needs only the common properties. The cast makes Map produce the base
        // CharacteristicDefinition type that the callers expect.
        return ValidationResult.Map(ValidateCommonProperties(), (CommonProperties commonProperties) =>
        {
            return (CharacteristicDefinition) new CharacteristicDefinition.Text(commonProperties);
        });
    }

    private ValidationResult<CharacteristicDefinition, ValidationError>
        ValidateNumberCharacteristic(NumberTypeJson typeJson)
    {
        return ValidationResult.Apply(
            ValidationResult.Map<CommonProperties, Func<(double min, double max), CharacteristicDefinition>, ValidationError>(ValidateCommonProperties(), (CommonProperties commonProperties) =>
            {
                return ((double min, double max) minAndMax) =>
                    new CharacteristicDefinition.Number(commonProperties, minAndMax.min, minAndMax.max, new CharacteristicUnit(typeJson.unit ?? ""), NumberFormatParser.Parse(typeJson.format));
            }),
            ValidationHelpers.ValidateMinMax(typeJson, x => x.min, x => x.max));
    }
    
    /// <summary>
    /// Checks one enum element's name and value separately and pairs them, so an element can fail
    /// on both. The value error message uses json.name, which may itself be missing.
    /// </summary>
    private ValidationResult<(EnumElementName, double), ValidationError> ValidateEnumElement(EnumElementJson json)
    {
        ValidationResult<EnumElementName, ValidationError> ValidateName()
        {
            var name = json.name;
            // IsNullOrEmpty accepts a name made only of spaces.
            if (!string.IsNullOrEmpty(name))
            {
                return new EnumElementName(name);
            }
            return ValidationResult<EnumElementName, ValidationError>.Error(new ValidationError($"At least one ENUM element exists without a name"));
        }

        ValidationResult<double, ValidationError> ValidateValue()
        {
            var value = json.value;
            if (value is not null)
            {
                return value.Value;
            }
            return ValidationResult<double, ValidationError>.Error(new ValidationError($"ENUM element '{json.name}' is invalid: 'value' property is missing"));
        }
        
        return ValidationResult.Apply(
            ValidationResult.Map<EnumElementName, Func<double, (EnumElementName, double)>, ValidationError>(ValidateName(), name => (double value) => (name, value)),
            ValidateValue());
    }

    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateEnumCharacteristic(EnumTypeJson typeJson)
    {
        // Fixes the ENUM-specific message template, where '{0}' is filled in by the shared helper.
        ValidationResult<T, ValidationError> RequireProperty<T>(Expression<Func<EnumTypeJson, T>> expression) => ValidationHelpers.RequireProperty(typeJson, expression, "Property '{0}' is required for ENUM type definitions");
        // Runs only after the elements property itself is present.
        ValidationResult<ImmutableOrderedDictionary<EnumElementName, double>, ValidationError> ValidateValues(EnumElementJson[] elements)
        {
            ValidationResult<ImmutableOrderedDictionary<EnumElementName, double>, ValidationError> CheckForDuplicates(List<(EnumElementName name, double value)> values)
            {
                // Names are compared after trimming and lowercasing, so "Low" and " low" count as
                // duplicates. The dictionary keys built below still use the untrimmed names.
                var uniqueNames =
                    values.Select(x => x.name.Value.Trim().ToLower()).ToHashSet().Count == values.Count;
                // Values are compared as exact doubles.
                var uniqueValues =
                    values.Select(x => x.value).ToHashSet().Count == values.Count;

                // Together these require at least two elements. An empty list passes the
                // uniqueness checks but fails here, and one element fails the next check.
                var noEmptyArray = values.Count != 0;
                var noSingleElementArray = values.Count != 1;

                return ValidationResult.Map(ValidationResult.Combine(
                        ValidationResult.Combine(
                            ValidationResult.Combine(
                                uniqueNames ? new Unit() : ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements must have unique names")),
                                uniqueValues ? new Unit() : ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements must have unique values"))
                            ),
                            noEmptyArray ? new Unit() : ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements array cannot be empty"))
                        ),
                        noSingleElementArray ? new Unit() : ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements array cannot have only one element"))
                    ),
                    _ => values.ToImmutableOrderedDictionary(x => x.name, x => x.value));
            }
            
            // Sequence turns the per-element results into one result over the list. Bind runs the
            // duplicate and size checks only when every element is valid. Distinct drops errors
            // that compare equal, since each unnamed element yields the same message text.
            return ValidationResult.MapErrors(
                ValidationResult.Bind(elements.Select(ValidateEnumElement).Sequence(), CheckForDuplicates),
                es => es.Distinct().ToImmutableList());
        }

        return ValidationResult.Apply(
            ValidationResult.Map<CommonProperties, Func<ImmutableOrderedDictionary<EnumElementName, double>, CharacteristicDefinition>, ValidationError>(ValidateCommonProperties(), (CommonProperties commonProperties) =>
            {
                return (ImmutableOrderedDictionary<EnumElementName, double> values) =>
                    new CharacteristicDefinition.Enum(commonProperties, values);
            }),
            ValidationResult.Bind(RequireProperty(x => x.elements), ValidateValues));
    }

    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateEnumBlockCharacteristic(
        EnumTypeJson typeJson)
    {
        // Enum blocks take the same JSON shape as enums. The cast to Enum holds because
        // ValidateEnumCharacteristic only ever builds an Enum, whose common properties and values
        // are copied into an EnumArray.
        return ValidationResult.Select(ValidateEnumCharacteristic(typeJson),
            (ec) => (CharacteristicDefinition)new CharacteristicDefinition.EnumArray(ec.Common, ((CharacteristicDefinition.Enum)ec).Values));
    }
}
