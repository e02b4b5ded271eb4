/*
 * Turns a variants JSON text into a validated VariantsFile of characteristic values, checked
 * against the characteristic definitions given to the constructor. Deserialize parses the text,
 * then ValidateVariantsFile, ValidateVariants and ValidateVariantDefaults are chained through
 * ValidationResult, each stage working on the result of the one before. Structural checks on
 * titles and default lists come first, then each variant is turned into values with one default
 * per defined characteristic. DefaultValueValidator is the visitor that reads the JSON property
 * matching each characteristic's type. A last check makes sure the variants can be told apart by
 * the shared characteristic definitions.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace jalnodor.Core.FirmwareDataPack.Ecu
{
    public class VariantsFileSerializer
    {
        /// <summary>
        /// Shared by ValidateVariantDefaults, which demands a default for each of these
        /// characteristics, and by the VariantIdentifier built at the end of ValidateVariants.
        /// </summary>
        private readonly IImmutableDictionary<CharacteristicName, CharacteristicDefinition> Characteristics;

        public VariantsFileSerializer(IImmutableDictionary<CharacteristicName, CharacteristicDefinition> characteristics)
        {
            Characteristics = characteristics;
        }

        /// <summary>
        /// Both a JsonException and a null deserialization result, as for the text "null", end in
        /// the same invalid JSON error.
        /// </summary>
        public ValidationResult<VariantsFile<CharacteristicValue>, ValidationError> Deserialize(string json)
        {
            VariantsFileJson jsonResult;
            try
            {
                jsonResult = JsonConvert.DeserializeObject<VariantsFileJson>(json);
            }
            catch (JsonException)
            {
                jsonResult = null;
            }

            if (jsonResult == null)
            {
                return ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>.Error(new ValidationError("Provided variants file contains invalid JSON"));
            }

            return ValidateVariantsFile(jsonResult);
        }

        private ValidationResult<VariantsFile<CharacteristicValue>, ValidationError> ValidateVariantsFile(VariantsFileJson json)
        {
            // A missing or null "variants" property gives a null list here, which is rejected
            // before ValidateVariants can dereference it.
            var variants = json.variants;

            return ValidationResult.Bind(
                variants != null
                    ? ValidationResult<List<VariantDefinitionJson>, ValidationError>.Success(variants)
                    : ValidationResult<List<VariantDefinitionJson>, ValidationError>.Error(new ValidationError("Provided variants file does not contain any variants")),
                ValidateVariants);
        }

        private ValidationResult<VariantsFile<CharacteristicValue>, ValidationError> ValidateVariants(List<VariantDefinitionJson> variants)
        {
            // Per-variant structural checks. Titles are tested here untrimmed but with
            // IsNullOrWhiteSpace, so a title that trims to empty is already rejected.
            var checkedVariants = ValidationResult.Traverse(variants, v =>
            {
                if (String.IsNullOrWhiteSpace(v.title))
                {
                    return ValidationResult<Unit, ValidationError>.Error(new ValidationError($"Variant title cannot be empty"));
                }
                if (v.defaults == null)
                {
                    return ValidationResult<Unit, ValidationError>.Error(new ValidationError($"Variant {v.title} does not contain defaults"));
                }
                // Duplicates are found by comparing counts: symbols a, a, b give 2 distinct
                // against 3 entries and fail. Two null symbols also count as one distinct value
                // and so fail, while a single null passes.
                if (v.defaults.Select(d => d.symbol).Distinct().Count() != v.defaults.Count)
                {
                    return ValidationResult<Unit, ValidationError>.Error(new ValidationError($"Variant {v.title} contains duplicate defaults"));
                }
                return (ValidationResult<Unit, ValidationError>)new Unit();
            });

            // Bound to checkedVariants so that Trim is only reached once every title is known to
            // be non-blank. Titles "A" and " A " trim to the same name and are rejected as
            // duplicates.
            var uniqueNames = ValidationResult.Bind(checkedVariants, _ =>
                variants.Select(v => v.title.Trim()).Distinct().Count() == variants.Count
                    ? (ValidationResult<Unit, ValidationError>)new Unit()
                    : ValidationResult<Unit, ValidationError>.Error(new ValidationError("Variant names must be unique")));

            // Each variant becomes a Variant whose values come from ValidateVariantDefaults. The
            // combined list is then wrapped into a VariantsFile.
            var validatedVariants = ValidationResult.Bind(uniqueNames, _ =>
                ValidationResult.Select(
                    ValidationResult.Traverse(variants, v =>
                    {
                        // The emptiness and uniqueness checks above judged the trimmed title too.
                        var variantName = new VariantName(v.title.Trim());
                        // Keys here are unique because duplicate symbols were rejected earlier.
                        // Symbols that name no defined characteristic are kept but never read, and
                        // a default without a symbol is left out.
                        var defaults = v.defaults.Where(d => d.symbol != null).ToDictionary(d => d.symbol);
                        return ValidateVariantDefaults(variantName, defaults);
                    }),
                    vs => new VariantsFile<CharacteristicValue>(vs.ToImmutableList())));

            return ValidationResult.Bind(validatedVariants, variantsFile =>
            {
                // The identifier is built from the same characteristic definitions used to read
                // the defaults.
                var variantIdentifier = new VariantIdentifier<CharacteristicValue, CharacteristicDefinition>(Characteristics, variantsFile);
                if (variantIdentifier.VariantCount == 0)
                {
                    return ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>.Error(new ValidationError("No variant classifiers have been defined"));
                }
                // The variant count must be nonzero and equal to the number of variants in the
                // file: with three variants, a count of three passes and any other count fails.
                if (variantIdentifier.VariantCount != variantsFile.Variants.Count)
                {
                    return ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>.Error(new ValidationError("Variant classifiers do not uniquely identify all variants"));
                }
                return (ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>)variantsFile;
            });
        }

        /// <summary>
        /// Iterates the defined characteristics rather than the JSON defaults. A missing default is
        /// therefore an error, while extra defaults are ignored.
        /// </summary>
        private ValidationResult<Variant<CharacteristicValue>, ValidationError> ValidateVariantDefaults(VariantName variantName, IDictionary<string, VariantDefaultJson> defaults)
        {
            return ValidationResult.Select(
                ValidationResult.Traverse(Characteristics.Values, characteristic =>
                {
                    // The lookup uses the characteristic's name, matched against the raw symbol
                    // strings that key the dictionary.
                    if (!defaults.TryGetValue(characteristic.Name, out var variantDefault))
                    {
                        return ValidationResult<(CharacteristicValue, CharacteristicVisibility?), ValidationError>
                            .Error(new ValidationError("Variant " + variantName.Value + " does not contain a default value for characteristic " + characteristic.Name.Value));
                    }

                    // The value check from DefaultValueValidator and the visibility parse are both
                    // run. Map turns a valid value into a function waiting for the visibility, and
                    // Apply feeds it the parsed visibility, giving a (value, visibility) pair.
                    return
                        ValidationResult.Apply(
                        ValidationResult.Map<CharacteristicValue, Func<CharacteristicVisibility?, (CharacteristicValue, CharacteristicVisibility?)>, ValidationError>(value => (CharacteristicVisibility? visibility) => (value, visibility), characteristic.Accept(new DefaultValueValidator(variantDefault, variantName, characteristic.Name))),
                        ParseCharacteristicVisibility(variantDefault));
                }),
                x => new Variant<CharacteristicValue>(
                    variantName,
                    x.ToImmutableDictionary(t => t.Item1.Name, t => t.Item1),
                    x.Where(t => t.Item2 != null).ToImmutableDictionary(t => t.Item1.Name, t => t.Item2.Value)));
        }

        /// <summary>
        /// The access property is optional. Null or empty means no visibility override and succeeds
        /// with null; any other text must pass the shared visibility-string validation.
        /// </summary>
        internal static ValidationResult<CharacteristicVisibility?, ValidationError> ParseCharacteristicVisibility(VariantDefaultJson json)
        {
            if (!String.IsNullOrEmpty(json.access))
            {
                return ValidationResult.Select(
                    CharacteristicValidatorBase<CharacteristicDefinitionJson>.ValidateCharacteristicVisibilityString(json.access),
                    x => (CharacteristicVisibility?)x);
            }

            return ValidationResult<CharacteristicVisibility?, ValidationError>.Success(null);
        }
    }

    /// <summary>
    /// Checks one variant default against one characteristic definition. The characteristic's
    /// Accept call selects the Visit overload for its type, and each overload reads only the JSON
    /// property named after that type.
    /// </summary>
    public class DefaultValueValidator : ICharacteristicDefinitionVisitor<ValidationResult<CharacteristicValue, ValidationError>>
    {
        /// <summary>
        /// Holds the JSON default being checked and the names used to build values and error
        /// messages.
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

        public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Number definition)
        {
            var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

            // The pattern only matches a non-null double in NUMBER, so an absent NUMBER property
            // fails even when another property holds a value.
            if (VariantDefault.NUMBER is double result)
            {
                return new CharacteristicValue.Number(CharacteristicName, result);
            }
            else
            {
                return ValidationResult<CharacteristicValue, ValidationError>.Error(new ValidationError(errorPrefix + "The characteristic is of type NUMBER so the default must be specified as a number in the NUMBER json property"));
            }
        }

        public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.NumberArray definition)
        {
            var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

            // Needs a non-null double array in VALUE_BLOCK. An empty array matches and is accepted
            // as is.
            if (VariantDefault.VALUE_BLOCK is double[] result)
            {
                return new CharacteristicValue.NumberArray(definition.Name, result.ToImmutableArray());
            }
            else
            {
                return ValidationResult<CharacteristicValue, ValidationError>.Error(new ValidationError(errorPrefix + "The characteristic is of type VALUE_BLOCK so the default must be specified as an array of values in the VALUE_BLOCK json property"));
            }
        }

        public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Text definition)
        {
            var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

            // An empty string is still a string and is accepted here, unlike in the ENUM case.
            if (VariantDefault.TEXT is string text)
            {
                return new CharacteristicValue.Text(definition.Name, text);
            }
            else
            {
                return ValidationResult<CharacteristicValue, ValidationError>.Error(new ValidationError(errorPrefix + "The characteristic is of type TEXT so the default must be specified as a string in the TEXT json property"));
            }
        }

        public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.Enum definition)
        {
            var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

            // Null and empty are both rejected, so an empty ENUM never reaches the lookup in the
            // definition's values.
            if (String.IsNullOrEmpty(VariantDefault.ENUM))
            {
                return ValidationResult<CharacteristicValue, ValidationError>.Error(new ValidationError(errorPrefix + "The characteristic is of type ENUM so the default must be specified as a string in the ENUM json property"));
            }
            var result = VariantDefault.ENUM;

            // The value is only accepted if it is one of the element names declared by the enum
            // definition.
            if (!definition.Values.ContainsKey(new EnumElementName(result)))
            {
                return ValidationResult<CharacteristicValue, ValidationError>.Error(new ValidationError(errorPrefix + "The default value " + result + " is not a valid value for the characteristic"));
            }

            return new CharacteristicValue.Enum(CharacteristicName, result);
        }

        public ValidationResult<CharacteristicValue, ValidationError> Visit(CharacteristicDefinition.EnumArray definition)
        {
            var errorPrefix = $"The default value of characteristic {definition.Name.Value} in variant {VariantName.Value} is invalid. ";

            // An empty ENUM_BLOCK array passes this null check, since only null is rejected.
            if (VariantDefault.ENUM_BLOCK == null)
            {
                return ValidationResult<CharacteristicValue, ValidationError>.Error(new ValidationError(errorPrefix + "The characteristic is of type ENUM_BLOCK so the default must be specified as an array of strings in the ENUM_BLOCK json property"));
            }
            var result = VariantDefault.ENUM_BLOCK;

            var enumValues = definition.Values;

            // Every element is checked against the declared enum names. The results are combined
            // by Sequence, and only then are the strings collected into an immutable array for the
            // value.
            return ValidationResult.Select(
                ValidationResult.Sequence(result.Select(value =>
                {
                    if (!enumValues.ContainsKey(new EnumElementName(value)))
                    {
                        return ValidationResult<string, ValidationError>.Error(new ValidationError(errorPrefix + "The default value " + value + " is not a valid value for the characteristic"));
                    }

                    return (ValidationResult<string, ValidationError>)value;
                })),
                values => (CharacteristicValue)new CharacteristicValue.EnumArray(CharacteristicName, values.ToImmutableArray()));
        }
    }
}
