/*
 * Turns a characteristic value and its definition into an EcuConfigDto, or into an error message
 * when the two kinds cannot be combined. The outer visitor is chosen by the kind of value. Each of
 * its Visit methods wraps the value in a private inner visitor and passes that to the stored
 * definition's Accept, which selects an inner Visit overload by the kind of definition. The value
 * supplies the name and the payload. The definition supplies description, title, category and
 * limits, and readOnly is the negation of CanWrite. Unsupported pairings return Result.Error
 * instead of throwing.
 */
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.Utilities;
using System;
using System.Globalization;
using System.Linq;

namespace jalnodor.Configs.Ecu
{
    /// <summary>
    /// Entry point for one definition. Call value.Accept(converter) with a value that belongs to
    /// the definition passed to the constructor. The result is a DTO or an error string, never an
    /// exception raised here.
    /// </summary>
    public class CharacteristicValueToEcuConfigDtoConverter : ICharacteristicValueVisitor<Result<EcuConfigDto, string>>
    {
        /// <summary>
        /// Every Visit call uses this definition, so one converter instance serves any number of
        /// values checked against the same definition.
        /// </summary>
        readonly CharacteristicDefinition CharacteristicDefinition;

        public CharacteristicValueToEcuConfigDtoConverter(CharacteristicDefinition characteristicDefinition)
        {
            CharacteristicDefinition = characteristicDefinition;
        }

        public Result<EcuConfigDto, string> Visit(CharacteristicValue.Number element)
        {
            // Second dispatch: the definition chooses which
            // NumberToCharacteristicDtoConverter.Visit overload runs, so the DTO shape follows the
            // definition, not the value.
            return CharacteristicDefinition.Accept(new NumberToCharacteristicDtoConverter(element));
        }

        public Result<EcuConfigDto, string> Visit(CharacteristicValue.NumberArray element)
        {
            return CharacteristicDefinition.Accept(new NumberArrayToCharacteristicDtoConverter(element));
        }

        public Result<EcuConfigDto, string> Visit(CharacteristicValue.Text element)
        {
            return CharacteristicDefinition.Accept(new TextToCharacteristicDtoConverter(element));
        }

        public Result<EcuConfigDto, string> Visit(CharacteristicValue.Enum element)
        {
            return CharacteristicDefinition.Accept(new EnumToCharacteristicDtoConverter(element));
        }
        public Result<EcuConfigDto, string> Visit(CharacteristicValue.EnumArray element)
        {
            return CharacteristicDefinition.Accept(new EnumArrayToCharacteristicDtoConverter(element));
        }

        /// <summary>
        /// Handles a single numeric value. Every definition kind has a mapping here, so this
        /// visitor never returns an error.
        /// </summary>
        private class NumberToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<EcuConfigDto, string>>
        {
            readonly CharacteristicValue.Number Value;
            public NumberToCharacteristicDtoConverter(CharacteristicValue.Number value)
            {
                Value = value;
            }

            /// <summary>
            /// A scalar read against a value-block definition becomes a one-element valBlk, for
            /// example 3 becomes [3]. Min, Max and NumberFormat come from the definition so the
            /// block keeps its limits and formatting.
            /// </summary>
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.NumberArray definition)
            {
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    valBlk = [Value.Value],
                    min = definition.Min,
                    max = definition.Max,
                    numberFormat = definition.NumberFormat.ToString()
                };
            }
            /// <summary>
            /// The number is written with the invariant culture, so 2.5 becomes "2.5" and never
            /// "2,5" under a locale that uses a decimal comma.
            /// </summary>
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Text definition)
            {
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    ascii = Value.Value.ToString(CultureInfo.InvariantCulture)
                };
            }
            /// <summary>
            /// The only mapping that fills number and unit. It passes the raw value through, and
            /// the definition's Min and Max travel alongside it for the consumer to apply.
            /// </summary>
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Number definition)
            {
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    number = Value.Value,
                    description = definition.Description,
                    unit = definition.Unit,
                    min = definition.Min,
                    max = definition.Max,
                    readOnly = !definition.CanWrite,
                    title = definition.Title,
                    category = definition.Category,
                    numberFormat = definition.NumberFormat.ToString()
                };
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Enum definition)
            {
                // Reverse lookup from number to label. It scans the definition's map for the first
                // entry whose value equals the number and takes that key's text. With Off→0 and
                // On→1, the number 1 yields "On". If nothing matches, FirstOrDefault gives null.
                // If several labels share the number, the first in enumeration order wins.
                var enumValueAscii = definition.Values
                    .Where(kvp => kvp.Value == Value.Value)
                    .Select(kvp => kvp.Key.Value)
                    .FirstOrDefault();

                // Without a matching label, the number itself becomes the selected label as
                // invariant text, so 7 gives "7". enumOptions always lists every key label of the
                // definition.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValue = enumValueAscii ?? Value.Value.ToString(CultureInfo.InvariantCulture),
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
            /// <summary>
            /// Uses the same lookup as the Enum case, but the one resolved label is placed in a
            /// single-element enumValues array.
            /// </summary>
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.EnumArray definition)
            {
                var enumValueAscii = definition.Values
                    .Where(kvp => kvp.Value == Value.Value)
                    .Select(kvp => kvp.Key.Value)
                    .FirstOrDefault();

                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValues = [enumValueAscii ?? Value.Value.ToString(CultureInfo.InvariantCulture)],
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
        }

        /// <summary>
        /// Handles a value block. It converts only to NumberArray or EnumArray definitions. Text,
        /// Number and Enum definitions get an error, because a block cannot be collapsed to one
        /// value.
        /// </summary>
        private class NumberArrayToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<EcuConfigDto, string>>
        {
            readonly CharacteristicValue.NumberArray Value;
            public NumberArrayToCharacteristicDtoConverter(CharacteristicValue.NumberArray value)
            {
                Value = value;
            }

            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Text definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert a value block characteristic to a text characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Number definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert a value block characteristic to a number characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.NumberArray definition)
            {
                // valBlk is built from all block values in their original order. Min, Max and
                // NumberFormat come from the definition, as in the scalar case.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    valBlk = [.. Value.Values],
                    min = definition.Min,
                    max = definition.Max,
                    numberFormat = definition.NumberFormat.ToString()
                };
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Enum definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert a value block characteristic to an enum characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.EnumArray definition)
            {
                // Each element is mapped to its label on its own, and the output keeps the block's
                // length and order. With Off→0 and On→1, the block [0, 1, 5] becomes ["Off", "On",
                // "5"], since 5 has no label and falls back to invariant text. An empty block
                // gives an empty array.
                var enumValuesAscii = Value.Values
                    .Select(v => definition.Values
                        .Where(kvp => kvp.Value == v)
                        .Select(kvp => kvp.Key.Value)
                        .FirstOrDefault() ?? v.ToString(CultureInfo.InvariantCulture))
                    .ToArray();

                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValues = enumValuesAscii,
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
        }

        /// <summary>
        /// Handles a text value. It cannot be turned into a number or a value block, but it can
        /// fill text, enum and enum-block definitions.
        /// </summary>
        private class TextToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<EcuConfigDto, string>>
        {
            readonly CharacteristicValue.Text Value;
            public TextToCharacteristicDtoConverter(CharacteristicValue.Text value)
            {
                Value = value;
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Number definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert a text characteristic to a number characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.NumberArray definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert a text characteristic to a value block characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Text definition)
            {
                // The text is copied into ascii as it stands; no length or character conversion
                // happens here.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    ascii = Value.Value
                };
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Enum definition)
            {
                // The text is used directly as the selected label. It is not looked up in the
                // definition's map, unlike the numeric path.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValue = Value.Value,
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.EnumArray definition)
            {

                // A single text becomes a one-element enumValues array, with the full label list
                // in enumOptions.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValues = [Value.Value],
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
        }

        /// <summary>
        /// Handles an enum value, whose Value is used as text. Its mappings match the text visitor:
        /// text, enum and enum-block definitions succeed, while number and value-block definitions
        /// return errors.
        /// </summary>
        private class EnumToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<EcuConfigDto, string>>
        {
            readonly CharacteristicValue.Enum Value;
            public EnumToCharacteristicDtoConverter(CharacteristicValue.Enum value)
            {
                Value = value;
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Number definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert an enum characteristic to a number characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.NumberArray definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert an enum characteristic to a value block characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Text definition)
            {
                // The enum's label is stored as plain text in ascii. No numeric code is resolved
                // for it.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    ascii = Value.Value
                };
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Enum definition)
            {
                // The label passes through as enumValue without a check against enumOptions. The
                // options list is rebuilt from the definition's keys.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValue = Value.Value,
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.EnumArray definition)
            {
                // Wraps the single label in a one-element enumValues array, the same way as the
                // text-to-enum-block case.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValues = [Value.Value],
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
        }

        /// <summary>
        /// Handles a block of enum labels. Only an EnumArray definition can take it; each of the
        /// other four definition kinds returns an error.
        /// </summary>
        private class EnumArrayToCharacteristicDtoConverter : ICharacteristicDefinitionVisitor<Result<EcuConfigDto, string>>
        {
            readonly CharacteristicValue.EnumArray Value;
            public EnumArrayToCharacteristicDtoConverter(CharacteristicValue.EnumArray value)
            {
                Value = value;
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Number definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert an enum block characteristic to a number characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.NumberArray definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert an enum block characteristic to a value block characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Text definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert an enum block characteristic to a text characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.Enum definition)
            {
                return Result<EcuConfigDto, string>.Error("Cannot convert an enum block characteristic to an enum characteristic.");
            }
            public Result<EcuConfigDto, string> Visit(CharacteristicDefinition.EnumArray definition)
            {
                // The labels are copied into a new array in their original order. enumOptions
                // lists every key label of the definition, so a consumer can show each element
                // against the same set of choices.
                return new EcuConfigDto()
                {
                    name = Value.Name,
                    description = definition.Description,
                    title = definition.Title,
                    category = definition.Category,
                    readOnly = !definition.CanWrite,
                    enumValues = Value.Values.ToArray(),
                    enumOptions = definition.Values.Keys.Select(k => k.Value).ToArray()
                };
            }
        }
    }
}
