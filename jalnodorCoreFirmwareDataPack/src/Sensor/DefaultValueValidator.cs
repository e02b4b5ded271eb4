/*
 * Checks one variant's JSON default against a characteristic definition and turns it into a typed
 * CharacteristicValue. The class is a visitor: the Visit overload that matches the definition kind
 * reads only its own property of the JSON default (TEXT, ENUM, NUMBER, ARRAY or POINT_MAP),
 * rejects a missing value, then applies that kind's limits. Array and point-map defaults go
 * through the shared ValidateHexString parser, and its errors are passed along Result Bind chains
 * and prefixed with the characteristic and variant names at the end. The three constructor values
 * are read-only state shared by every visit.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;
using ErrorResult = jalnodor.Core.Utilities.Validation.ValidationResult<jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue, jalnodor.Core.FirmwareDataPack.Common.ValidationError>;
using SuccessResult = jalnodor.Core.Utilities.Validation.ValidationResult<jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue, jalnodor.Core.FirmwareDataPack.Common.ValidationError>;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// Messages name the characteristic by definition.Name, while returned values carry the
/// CharacteristicName given to the constructor.
/// </summary>
public class DefaultValueValidator : ICharacteristicDefinitionVisitor<ValidationResult<CharacteristicValue, ValidationError>>
{
    /// <summary>
    /// Each Visit reads just one property of this JSON object, so values set in the other kinds'
    /// properties are ignored.
    /// </summary>
    private readonly VariantDefaultJson VariantDefault;
    private readonly VariantName VariantName;
    private readonly CharacteristicName CharacteristicName;

    public DefaultValueValidator(VariantDefaultJson variantDefault, VariantName variantName, CharacteristicName characteristicName)
    {
        VariantDefault = variantDefault;
        VariantName = variantName;
        CharacteristicName = characteristicName;
    }

    public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Text definition)
    {
        var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

        var defaultFromJson = VariantDefault.TEXT;
        // An empty string counts as missing, so a TEXT default of "" is rejected even when
        // MinLength is null or zero.
        if (string.IsNullOrEmpty(defaultFromJson))
            return ErrorResult.Error(new ValidationError(errorPrefix + "The characteristic is of type TEXT so the default must be specified as a string in the TEXT json property"));

        // The doubled braces survive interpolation as {0} to {3} for string.Format, giving text
        // such as "too short (min length: 3)"; the default itself is an argument, not template.
        var minMaxErrorMessage = $"The default value {{3}} is too {{0}} ({{1}} length: {{2}}) for the characteristic";

        // With MinLength 3, the default "ab" fails here with "too short (min length: 3)".
        if (definition.MinLength is not null && defaultFromJson.Length < definition.MinLength)
            return ErrorResult.Error(new ValidationError(errorPrefix + string.Format(minMaxErrorMessage, "short", "min", definition.MinLength, defaultFromJson)));
        // Size, cast to byte, is the hard upper bound; it is checked before MaxLength, so a
        // default that breaks both reports the Size limit.
        if (defaultFromJson.Length > (byte)definition.Size)
            return ErrorResult.Error(new ValidationError(errorPrefix + string.Format(minMaxErrorMessage, "long", "max", definition.Size, defaultFromJson)));
        if (definition.MaxLength is not null && defaultFromJson.Length > definition.MaxLength)
            return ErrorResult.Error(new ValidationError(errorPrefix + string.Format(minMaxErrorMessage, "long", "max", definition.MaxLength, defaultFromJson)));

        return new CharacteristicValue.Text(CharacteristicName, defaultFromJson);
    }

    public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Enum definition)
    {
        var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

        var defaultFromJson = VariantDefault.ENUM;
        if (string.IsNullOrEmpty(defaultFromJson))
            return ErrorResult.Error(new ValidationError(errorPrefix + "The characteristic is of type ENUM so the default must be specified as a string in the ENUM json property"));

        var defaultElementName = new EnumElementName(defaultFromJson);
        // Only the first item of each tuple in Values, the element name, is compared with the
        // default.
        if (!definition.Values.Any(x => x.Item1 == defaultElementName))
            return ErrorResult.Error(new ValidationError(errorPrefix + "The default value " + defaultFromJson + " is not a valid value for the characteristic"));

        // The value keeps the raw JSON string, not the EnumElementName built for the lookup.
        return new CharacteristicValue.Enum(CharacteristicName, defaultFromJson);
    }

    public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Number definition)
    {
        var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";
        var defaultFromJson = VariantDefault.NUMBER;
        if (defaultFromJson == null)
            return ErrorResult.Error(new ValidationError(errorPrefix + "The characteristic is of type NUMBER so the default must be specified as a number in the NUMBER json property"));


        // NumberToRaw serves only as a range check: on success its raw result is discarded and the
        // JSON number itself is stored. Any failure, whatever its cause, becomes the single range
        // message.
        return definition.ValueConverter.NumberToRaw(defaultFromJson.Value)
            .Either<ValidationResult<CharacteristicValue, ValidationError>>(
                _ => SuccessResult.Success(new CharacteristicValue.Number(CharacteristicName, defaultFromJson.Value)),
                _ => ErrorResult.Error(new ValidationError(errorPrefix + "Default value must be within range"))
            );
    }

    public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Array definition)
    {
        var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";
        var defaultFromJson = VariantDefault.ARRAY;
        if (defaultFromJson == null)
            return ErrorResult.Error(new ValidationError(errorPrefix + "The characteristic is of type ARRAY so the default must be specified as an array of hex bytes in the ARRAY json property"));

        // Each string is parsed as hex and the byte arrays are joined in order, so
        // ["0x0102","0x03"] becomes [1,2,3]. The total length must equal Size, whatever way the
        // bytes are split. Inner errors carry no prefix, which the final Either adds.
        return defaultFromJson
            .Traverse(ValidateHexString)
            .Select(x => x.SelectMany(a => a).ToArray())
            .Bind<byte[], CharacteristicValue, ValidationError>(defaultPhysical =>
                (byte)definition.Size != defaultPhysical.Length
                    ? Result<CharacteristicValue, ValidationError>.Error(new ValidationError("Length of the 'default' ARRAY property must match that of the characteristic size"))
                    : new CharacteristicValue.Array(CharacteristicName, defaultPhysical)
            ).Either<SuccessResult>(
                x => x,
                e => ErrorResult.Error(new ValidationError(errorPrefix + e.HumanFriendlyMessage))
            );
    }

    public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.PointMap definition)
    {
        var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";
        var defaultFromJson = VariantDefault.POINT_MAP;
        if (defaultFromJson == null)
            return ErrorResult.Error(new ValidationError(errorPrefix + "The characteristic is of type POINT_MAP so the default must be specified as a hex string in the POINT_MAP json property"));

        // A point-map default must decode to exactly four bytes, such as "0x01020304", whatever
        // the definition says. It is stored with the Physical input type.
        return ValidateHexString(defaultFromJson)
            .Bind<byte[], CharacteristicValue, ValidationError>(defaultPhysical =>
                defaultPhysical.Length != 4
                    ? Result<CharacteristicValue, ValidationError>.Error(new ValidationError("'default' size must match that of the characteristic size"))
                    : new CharacteristicValue.PointMap(CharacteristicName, CharacteristicValue.PointMap.PointMapInputType.Physical, defaultPhysical)
            ).Either<SuccessResult>(
                x => x,
                e => ErrorResult.Error(new ValidationError(errorPrefix + e.HumanFriendlyMessage))
            );
    }

    private static Result<byte[], ValidationError> ValidateHexString(string hex)
    {
        // The prefix test is case-sensitive, so "0X12" is rejected.
        if (!hex.StartsWith("0x"))
            return Result<byte[], ValidationError>.Error(new ValidationError("'" + hex + "' is not a valid hex string. Hex strings must start with '0x'"));
        // Because the prefix has two characters, an even total length means an even number of hex
        // digits follows it.
        if (hex.Length % 2 != 0)
            return Result<byte[], ValidationError>.Error(new ValidationError($"{hex} is not a valid hex string. Hex strings must have an even number of characters"));

        // Each byte takes two characters after the prefix: "0x0aff" has length 6 and gives 6/2-1 =
        // 2 bytes, and "0x" alone gives an empty array.
        var length = hex.Length / 2 - 1;
        var result = new byte[length];

        for (var i = 0; i < length; i++)
        {
            var hexByte = hex.Substring(2 + i * 2, 2);
            // HexNumber parsing accepts upper- and lowercase digits, so "Ff" gives 255. A pair
            // such as "0g" stops the loop and reports that pair.
            if (!byte.TryParse(hexByte, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hexResult))
                return Result<byte[], ValidationError>.Error(new ValidationError($"{hex} is not a valid hex string. '{hexByte}' is not a valid hex byte"));
            result[i] = hexResult;
        }

        return result;
    }
}
