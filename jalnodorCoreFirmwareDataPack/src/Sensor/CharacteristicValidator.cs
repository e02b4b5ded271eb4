/*
 * Checks one parsed characteristic definition and turns it into a typed CharacteristicDefinition
 * or a set of validation errors. Validate requires exactly one of the five type variants and
 * passes it to the matching type validator. Each validator maps a curried constructor over the
 * common properties, then uses Apply to feed in the sensor properties (UUID, size, readable,
 * writeable) and any type-specific parts. Size rules differ by type: NUMBER allows 1 to 8, TEXT
 * and ARRAY allow 1 to 255, ENUM must be 1 and POINT_MAP must be 4.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.InteropServices;
using static jalnodor.Core.FirmwareDataPack.Common.ValidationHelpers;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// The sort order and the JSON are passed to the base class, which supplies
/// RequireCharacteristicProperty and ValidateCommonProperties.
/// </summary>
public class CharacteristicValidator(CharacteristicDefinitionJson json, int sortOrder) : CharacteristicValidatorBase<CharacteristicDefinitionJson>(json, sortOrder)
{
   /// <summary>
   /// Kept so ValidateExactSize can read size directly. A missing size then counts as the required
   /// size instead of failing as a required property.
   /// </summary>
   private readonly CharacteristicDefinitionJson Json = json;

    /// <summary>
    /// Counts the non-null variants. For example, NUMBER and TEXT both set gives a count of 2 and
    /// the duplicate error, so no type validator runs. The result carries typeValidation's value,
    /// since Combine keeps the right-hand value throughout this class.
    /// </summary>
    public ValidationResult<CharacteristicDefinition, ValidationError> Validate()
    {
        var typeValidation = RequireCharacteristicProperty(x => x.type)
            .Bind(type => new[] { type.NUMBER != null, type.ARRAY != null, type.ENUM != null, type.TEXT != null, type.POINT_MAP != null }.Count(b => b) switch
            {
                0 => ValidationResult<CharacteristicTypeJson, ValidationError>.Error(new ValidationError($"Characteristic type must be specified")),
                1 => (ValidationResult<CharacteristicTypeJson, ValidationError>)type,
                _ => ValidationResult<CharacteristicTypeJson, ValidationError>.Error(new ValidationError($"Duplicate type definitions are not allowed"))
            })
            .Bind(type => type.NUMBER is not null ? ValidateNumberCharacteristic(type.NUMBER) :
                type.ARRAY is not null ? ValidateArrayCharacteristic(type.ARRAY) :
                type.ENUM is not null ? ValidateEnumCharacteristic(type.ENUM) :
                type.TEXT is not null ? ValidateTextCharacteristic(type.TEXT) :
                type.POINT_MAP is not null ? ValidatePointMapCharacteristic(type.POINT_MAP) :
                ValidationResult<CharacteristicDefinition, ValidationError>.Error(new ValidationError($"Characteristic type must be specified"))
            );

        return ValidateCommonProperties()
            .Combine(ValidateCommonSensorProperties())
            .Combine(typeValidation);
    }

    public ValidationResult<CharacteristicDefinition.CommonSensorProperties, ValidationError> ValidateCommonSensorProperties(ValidationResult<CharacteristicSize, ValidationError>? sizeValidation = default)
    {
        // Callers may pass a stricter size check. Without one, any size from 1 to 255 is accepted.
        sizeValidation = sizeValidation is not null ? sizeValidation : ValidateSize(maxSize: 255);
        // The UUID is mapped into a function that waits for the size. Apply then supplies the
        // validated size to build the sensor properties.
        var sensorProperties = ValidateUuid()
            .Map<Guid, Func<CharacteristicSize, CharacteristicDefinition.CommonSensorProperties>, ValidationError>(uuid => (CharacteristicSize size) => new CharacteristicDefinition.CommonSensorProperties(uuid, size))
            .Apply(sizeValidation);
        // Readable and writeable only have to be present; their values are not used here.
        return RequireCharacteristicProperty(x => x.writeable)
            .Combine(RequireCharacteristicProperty(x => x.readable))
            .Combine(sensorProperties);
    }

    private ValidationResult<Guid, ValidationError> ValidateUuid() => RequireCharacteristicProperty(x => x.uuid).Bind(uuid => Guid.TryParse(uuid, out Guid result) ? result : ValidationResult<Guid, ValidationError>.Error(new ValidationError($"'{uuid}' is not a valid UUID")));
    /// <summary>
    /// The size must be from 1 to maxSize. For example, 0 fails, and 300 fails with the default
    /// maxSize of 255.
    /// </summary>
    private ValidationResult<CharacteristicSize, ValidationError> ValidateSize(byte maxSize = 255) => RequireCharacteristicProperty(x=>x.size).Bind(size => size > 0 && size <= maxSize ? (ValidationResult<CharacteristicSize, ValidationError>)new CharacteristicSize((byte)size!) : ValidationResult<CharacteristicSize, ValidationError>.Error(new ValidationError($"'{size}' is not a valid characteristic size for this type of characteristic. Size must be between 1 and {maxSize}")));
    /// <summary>
    /// GetValueOrDefault(size) treats an absent size as equal to the required one. So with size 1,
    /// a missing size passes and a size of 2 fails.
    /// </summary>
    private ValidationResult<CharacteristicSize, ValidationError> ValidateExactSize(byte size) => Json.size.GetValueOrDefault(size) != size ? ValidationResult<CharacteristicSize, ValidationError>.Error(new ValidationError($"Property 'size' of this type of characteristics must be set to {size}")) : new CharacteristicSize(size);
    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateArrayCharacteristic(ArrayTypeJson typeJson) => ValidateCommonProperties()
        .Map<CommonProperties, Func<CharacteristicDefinition.CommonSensorProperties, CharacteristicDefinition>, ValidationError>(commonProperties => (CharacteristicDefinition.CommonSensorProperties commonSensorProperties) => new CharacteristicDefinition.Array(commonProperties, commonSensorProperties))
        .Apply(ValidateCommonSensorProperties());

    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateNumberCharacteristic(NumberTypeJson typeJson)
    {
        // Min, max, signed and bigendian are checked, and the size from ValidateSize(255) becomes
        // the converter's size. Scale defaults to 1, and a missing min or max widens to the full
        // double range.
        var validationResult = ValidateMinMax(typeJson, x => x.min, x => x.max)
            .Combine(RequireNumberProperty(x => x.signed))
            .Combine(RequireNumberProperty(x => x.bigendian))
            .Combine(ValidateSize(255))
            .Map(size => new CharacteristicDefinition.NumberValueConverter(
                size,
                signed: typeJson.signed ?? default,
                bigEndian: typeJson.bigendian ?? default,
                scale: typeJson.scale??1d,
                minValue: typeJson.min ?? double.MinValue,
                maxValue: typeJson.max ?? double.MaxValue));

        // The curried constructor takes the sensor properties first and the converter second. The
        // two Apply calls must follow that order.
        var sensorCharacteristicValidation  = ValidateCommonProperties()
            .Map<CommonProperties, Func<CharacteristicDefinition.CommonSensorProperties, Func<CharacteristicDefinition.NumberValueConverter, CharacteristicDefinition>>, ValidationError>(commonProperties => (CharacteristicDefinition.CommonSensorProperties commonSensorProperties) =>
                (CharacteristicDefinition.NumberValueConverter valueConverter) => new CharacteristicDefinition.Number(
                    commonProperties,
                    commonSensorProperties,
                    valueConverter,
                    new CharacteristicUnit(typeJson.unit??""),
                    NumberFormatParser.Parse(typeJson.format)))
            .Apply(ValidateCommonSensorProperties())
            .Apply(validationResult);
        // A second, tighter size check limits NUMBER to 1 to 8. For example, a size of 16 passes
        // ValidateSize(255) above but fails here.
        return ValidateSize(8).Combine(sensorCharacteristicValidation);

        // Formats the required-property message for fields of the NUMBER block instead of the
        // outer characteristic.
        ValidationResult<T, ValidationError> RequireNumberProperty<T>(Expression<Func<NumberTypeJson, T>> expression) => RequireProperty(typeJson, expression, "Property '{0}' is required for NUMBER type definitions");

    }

    /// <summary>
    /// min_length and max_length are passed through without any checks.
    /// </summary>
    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateTextCharacteristic(TextTypeJson typeJson) => ValidateCommonProperties()
        .Map<CommonProperties, Func<CharacteristicDefinition.CommonSensorProperties, CharacteristicDefinition>, ValidationError>(commonProperties => (CharacteristicDefinition.CommonSensorProperties commonSensorProperties) => new CharacteristicDefinition.Text(commonProperties, commonSensorProperties, typeJson.min_length, typeJson.max_length))
        .Apply(ValidateCommonSensorProperties(ValidateSize(255)));

    private ValidationResult<Tuple<EnumElementName, byte>, ValidationError> ValidateEnumElement(EnumElementJson json)
    {
        ValidationResult<EnumElementName, ValidationError> ValidateName()
        {
            // Both a null name and an empty name are rejected. The error does not name the
            // element, because there is no name to show.
            return !string.IsNullOrEmpty(json.name) ? (ValidationResult<EnumElementName, ValidationError>)new EnumElementName(json.name) : ValidationResult<EnumElementName, ValidationError>.Error(new ValidationError($"At least one ENUM element exists without a name"));
        }

        ValidationResult<byte, ValidationError> ValidateValue()
        {
            // An absent name is shown as empty text in the value errors, so the message can still
            // be built.
            var name = json.name ?? "";
            // The value must be present and fit in one byte. For example, 256 and -1 both fail,
            // while 0 and 255 pass.
            return json.value == null ? ValidationResult<byte, ValidationError>.Error(new ValidationError($"ENUM element '{name}' is invalid: 'value' property is missing")) :
                json.value is < 0 or > 255 ? ValidationResult<byte, ValidationError>.Error(new ValidationError($"ENUM element '{name}' is invalid: 'value' property must be between 0 and 255")) :
                (byte)json.value!;
        }
        return ValidateName()
             .Map<EnumElementName, Func<byte, Tuple<EnumElementName, byte>>, ValidationError>(name => (byte value) => new Tuple<EnumElementName, byte>(name, value))
             .Apply(ValidateValue());
    }

    private ValidationResult<CharacteristicDefinition, ValidationError> ValidateEnumCharacteristic(EnumTypeJson typeJson)
    {
        // Sequence turns the per-element results into one result holding the whole list. The
        // list-wide checks below run only when every element is valid.
        var elementValues = RequireProperty(typeJson, x => x.elements, "Property '{0}' is required for ENUM type definitions")
        .Bind(elements => ValidationResult.Sequence(elements.Select(ValidateEnumElement))
            .Bind(values =>
            {
                // Names are compared after trimming and lowercasing, so "Low" and " low " count as
                // duplicates.
                var uniqueNames = values.Select(x => x.Item1.Value.Trim().ToLower()).ToHashSet().Count != values.Count
                    ? ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements must have unique names"))
                    : (ValidationResult<Unit, ValidationError>)new Unit();
                // The byte values are wrapped in BigInteger, so the set compares them by value.
                // For example, two elements with value 3 shrink the set and fail this check.
                var uniqueValues = values.Select(x => new BigInteger(x.Item2)).ToHashSet().Count != values.Count
                    ? ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements must have unique values"))
                    : (ValidationResult<Unit, ValidationError>)new Unit();
                // The empty and single-element checks together require at least two elements. An
                // empty list passes both uniqueness checks, since its set also has zero entries.
                var nonEmpty = values.Count == 0
                    ? ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements array cannot be empty"))
                    : (ValidationResult<Unit, ValidationError>)new Unit();
                var hasMoreThanOneElement = values.Count == 1
                    ? ValidationResult<Unit, ValidationError>.Error(new ValidationError($"ENUM elements array cannot have only one element"))
                    : (ValidationResult<Unit, ValidationError>)new Unit();

                return uniqueNames
                    .Combine(uniqueValues)
                    .Combine(nonEmpty)
                    .Combine(hasMoreThanOneElement)
                    .Map(_ => values.ToImmutableList());
            })
            .MapErrors(es => es.Distinct().ToImmutableList()));

        // ENUM values are stored in a single byte, so the size is pinned to exactly 1.
        return ValidateCommonProperties()
            .Map<CommonProperties, Func<CharacteristicDefinition.CommonSensorProperties, Func<ImmutableList<Tuple<EnumElementName, byte>>, CharacteristicDefinition>>, ValidationError>(commonProperties => (CharacteristicDefinition.CommonSensorProperties commonSensorProperties) => (ImmutableList<Tuple<EnumElementName, byte>> values) => new CharacteristicDefinition.Enum(commonProperties, commonSensorProperties, values))
            .Apply(ValidateCommonSensorProperties(ValidateExactSize(size: 1)))
            .Apply(elementValues);
    }

    /// <summary>
    /// A point map's size must be exactly 4. If the size is omitted, it is taken to be 4.
    /// </summary>
    private ValidationResult<CharacteristicDefinition, ValidationError> ValidatePointMapCharacteristic(PointMapTypeJson typeJson) =>
        ValidateCommonProperties()
        .Map<CommonProperties, Func<CharacteristicDefinition.CommonSensorProperties, CharacteristicDefinition>, ValidationError>(commonProperties => (CharacteristicDefinition.CommonSensorProperties commonSensorProperties) => new CharacteristicDefinition.PointMap(commonProperties, commonSensorProperties))
        .Apply(ValidateCommonSensorProperties(ValidateExactSize(4)));

}
