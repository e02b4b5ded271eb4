/*
 * Turns a sensor characteristic value into a CharacteristicDto by double dispatch. The outer
 * visitor is chosen by the value's kind and builds an inner converter holding that value. It hands
 * that converter to the characteristic definition, whose Accept picks the method for the
 * definition's kind. A DTO comes back only when both kinds match: number with number, text with
 * text, enum with enum, point map with point map, or array with array. Every other pair returns an
 * Error result naming both kinds. The DTO takes its name, title, description, category and read
 * and write flags from the definition and its payload from the value.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Utilities;
using System.Numerics;
using CharacteristicDefinition = jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicDefinition;

namespace jalnodor.Configs.Sensor;

/// <summary>
/// Holds a single definition for its whole life, so an instance converts values only against that
/// definition, and each characteristic needs its own converter.
/// </summary>
public class
    CharacteristicValueToCharacteristicDtoConverter : ICharacteristicValueVisitor<Result<CharacteristicDto, string>>
{
    private readonly CharacteristicDefinition CharacteristicDefinition;

    public CharacteristicValueToCharacteristicDtoConverter(CharacteristicDefinition characteristicDefinition)
    {
        CharacteristicDefinition = characteristicDefinition;
    }

    /// <summary>
    /// The definition's Accept picks the number converter's Visit for the definition's own kind, so
    /// a number definition gives a DTO and any other kind gives an Error.
    /// </summary>
    public Result<CharacteristicDto, string> Visit(CharacteristicValue.Number element)
    {
       return CharacteristicDefinition.Accept(new NumberToCharacteristicDtoConverter(element));
    }

    /// <summary>
    /// Same dispatch with the text value; only a text definition succeeds.
    /// </summary>
    public Result<CharacteristicDto, string> Visit(CharacteristicValue.Text element)
    {
        return CharacteristicDefinition.Accept(new TextToCharacteristicDtoConverter(element));
    }

    /// <summary>
    /// Same dispatch with the array value; an array definition can still refuse it on length.
    /// </summary>
    public Result<CharacteristicDto, string> Visit(CharacteristicValue.Array element)
    {
        return CharacteristicDefinition.Accept(new ArrayToCharacteristicDtoConverter(element));
    }

    /// <summary>
    /// Same dispatch with the point map value; only a point map definition succeeds.
    /// </summary>
    public Result<CharacteristicDto, string> Visit(CharacteristicValue.PointMap element)
    {
        return CharacteristicDefinition.Accept(new PointMapToCharacteristicDtoConverter(element));
    }

    public Result<CharacteristicDto, string> Visit(CharacteristicValue.Enum element)
    {
        // Same dispatch with the enum value; only an enum definition succeeds.
        return CharacteristicDefinition.Accept(new EnumToCharacteristicDtoConverter(element));
    }

    /// <summary>
    /// Bound to one number value, it covers each of the five definition kinds, and four of its
    /// methods only report the mismatch.
    /// </summary>
    private class NumberToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<CharacteristicDto, string>>
    {
        private readonly CharacteristicValue.Number Number;

        public NumberToCharacteristicDtoConverter(CharacteristicValue.Number number)
        {
            Number = number;
        }

        /// <summary>
        /// A mismatch never throws: the message travels back to the caller inside the Result.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Enum definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a number characteristic to an enum characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Text definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a number characteristic to an text characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Array definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a number characteristic to an array characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.PointMap definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a number characteristic to a point map characteristic.");
        }
        /// <summary>
        /// Returning the DTO directly compiles only through an implicit conversion from
        /// CharacteristicDto to a success Result. The value passes through CharacteristicDto.Round
        /// before it is stored. The format is sent as its string form, and unit, min and max are
        /// copied from the definition.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Number definition)
        {
            return new CharacteristicDto
            {
                name = definition.Name,
                title = definition.Title,
                description = definition.Description,
                category = definition.Category,
                canRead = definition.CanRead,
                canWrite = definition.CanWrite,
                type = Type.Number,
                numberValue = CharacteristicDto.Round(Number.Value),
                numberFormat = definition.NumberFormat.ToString(),
                numberUnit = definition.Unit,
                numberMin = definition.Min,
                numberMax = definition.Max
            };
        }
    }

    /// <summary>
    /// Same shape as the number converter, bound to one text value.
    /// </summary>
    private class TextToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<CharacteristicDto, string>>
    {
        private readonly CharacteristicValue.Text Text;

        public TextToCharacteristicDtoConverter(CharacteristicValue.Text text)
        {
            Text = text;
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Enum definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a text characteristic to an enum characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Number definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a text characteristic to an number characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Array definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a text characteristic to an array characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.PointMap definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a text characteristic to a point map characteristic.");
        }

        /// <summary>
        /// Uses named arguments, so their order does not matter here, and sets the fields of every
        /// other kind to null. The text comes from the value, while the minimum and maximum lengths
        /// come from the definition.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Text definition)
        {
            return new CharacteristicDto(
                name: definition.Name,
                title: definition.Title,
                description: definition.Description,
                category: definition.Category,
                canRead: definition.CanRead,
                canWrite: definition.CanWrite,
                type: Type.Text,
                textValue: Text.Value,
                textMinLen: definition.MinLength,
                textMaxLen: definition.MaxLength,
                numberValue: null, hexValue: null, pointMapValue: null, enumValue: null, securityCodeValue: null, numberUnit: null, numberMin: null, numberMax: null, hexSize: null, enumOptions: null
            );
        }
    }

    /// <summary>
    /// Same shape as the other converters, bound to one enum value.
    /// </summary>
    private class EnumToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<CharacteristicDto, string>>
    {
        private readonly CharacteristicValue.Enum Enum;

        public EnumToCharacteristicDtoConverter(CharacteristicValue.Enum @enum)
        {
            Enum = @enum;
        }

        /// <summary>
        /// The chosen option is copied from the value as it is. enumOptions lists the Value of the
        /// first element of each tuple in definition.Values, in the definition's order. For
        /// example, two entries whose first elements have Values A and B give the options [A, B].
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Enum definition)
        {
            return new CharacteristicDto(
                name: definition.Name,
                title: definition.Title,
                description: definition.Description,
                category: definition.Category,
                canRead: definition.CanRead,
                canWrite: definition.CanWrite,
                type: Type.Enum,
                enumValue: Enum.Value,
                enumOptions: definition.Values.Select(t => t.Item1.Value).ToArray(),
                numberValue: null, hexValue: null, pointMapValue: null, securityCodeValue: null, numberUnit: null, numberMin: null, numberMax: null, hexSize: null, textValue: null, textMinLen: null, textMaxLen: null);
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Array definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an enum characteristic to an array characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.PointMap definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an enum characteristic to a point map characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Number definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an enum characteristic to a number characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Text definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an enum characteristic to a text characteristic.");
        }
    }

    /// <summary>
    /// Same shape as the other converters, bound to one point map value.
    /// </summary>
    private class PointMapToCharacteristicDtoConverter
        : ICharacteristicDefinitionVisitor<Result<CharacteristicDto, string>>
    {
        private readonly CharacteristicValue.PointMap PointMap;

        public PointMapToCharacteristicDtoConverter(CharacteristicValue.PointMap pointMap)
        {
            PointMap = pointMap;
        }

        /// <summary>
        /// Only a point map definition succeeds. The value is rendered in its Iot output form, and
        /// that byte sequence is read as a single number.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.PointMap definition)
        {
            var iotBytes = PointMap.GetBytes(CharacteristicValue.PointMap.PointMapOutputType.Iot);
            // The two true arguments mean unsigned and big-endian: the first byte is the most
            // significant and no sign bit is read. So bytes 0x01 0x00 give 256, 0xFF gives 255
            // rather than -1, and an empty array gives zero.
            var number = new BigInteger(iotBytes, true, true);
            
            // The value goes out as a double, so more than four significant bytes are kept too. The
            // arguments are positional, so they must keep the order of the DTO's constructor
            // parameters.
            return new CharacteristicDto(
                definition.Name,
                definition.Title,
                definition.Description,
                definition.Category,
                definition.CanRead,
                definition.CanWrite,
                Type.PointMap,
                null,
                null,
                (double)number,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null
            );
        }

        /// <summary>
        /// Like every mismatch here, this returns an Error and never throws.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Enum definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a point map characteristic to an enum characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Array definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a point map characteristic to an array characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Number definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a point map characteristic to a number characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Text definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert a point map characteristic to a text characteristic.");
        }
    }

    /// <summary>
    /// Same shape as the other converters, bound to one array value, but its matching case also
    /// checks the length.
    /// </summary>
    private class ArrayToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<CharacteristicDto, string>>
    {
        private readonly CharacteristicValue.Array Array;

        public ArrayToCharacteristicDtoConverter(CharacteristicValue.Array array)
        {
            Array = array;
        }

        /// <summary>
        /// This is the only converter that checks the value against its definition before building:
        /// the byte count must equal definition.Size exactly.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Array definition)
        {
            // For example, a definition of size 4 with a 3-byte value returns an Error naming the
            // value's characteristic and 4. A 5-byte value is refused the same way and is never
            // cut down.
            if (definition.Size != Array.Value.Length)
            {
                return Result<CharacteristicDto, string>
                    .Error($"The array characteristic {Array.Name} must have a length of {definition.Size}.");
            }

            // The bytes go out as hex text through SensorConfigDto.ByteArrayToHexString, and the
            // DTO is typed as Hex, not as an array, with the defined size passed along. These
            // arguments are positional as well, so their slots must follow the DTO's parameter
            // order.
            return new CharacteristicDto(
                definition.Name,
                definition.Title,
                definition.Description,
                definition.Category,
                definition.CanRead,
                definition.CanWrite,
                Type.Hex,
                null,
                SensorConfigDto.ByteArrayToHexString(Array.Value),
                null,
                null,
                null,
                null,
                null,
                null,
                definition.Size,
                null,
                null,
                null,
                null
            );
        }

        /// <summary>
        /// Mismatched kinds return an Error carrying this fixed message.
        /// </summary>
        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Enum definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an array characteristic to an enum characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.PointMap definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an array characteristic to a point map characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Number definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an array characteristic to a number characteristic.");
        }

        public Result<CharacteristicDto, string> Visit(CharacteristicDefinition.Text definition)
        {
            return Result<CharacteristicDto, string>
                .Error("Cannot convert an array characteristic to a text characteristic.");
        }
    }
}
