/*
 * Turns a variants-file JSON string into a validated VariantsFile of CharacteristicValue, checked
 * against the characteristic definitions given to the constructor. Deserialize parses the text and
 * hands off to ValidateVariantsFile, which needs a variants list before ValidateVariants runs its
 * stages in order: per-variant title, defaults and repeated-symbol checks, then unique trimmed
 * titles, then a default value for every characteristic, then a VariantIdentifier check. The
 * stages are chained with Bind, so a failing stage ends the chain and its error is returned. The
 * characteristics dictionary is the only state, and it is only read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Newtonsoft.Json;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// One default entry per characteristic: symbol ties it to a characteristic, access is parsed into
/// a visibility, and the whole record is handed to DefaultValueValidator to produce the value.
/// </summary>
public record VariantDefaultJson(string symbol, double? NUMBER, string TEXT, string[] ARRAY, string ENUM, string POINT_MAP, string access);

public class VariantsFileSerializer
{
    /// <summary>
    /// The definitions every variant must give a default for; they are also handed to
    /// VariantIdentifier.
    /// </summary>
    private readonly IImmutableDictionary<CharacteristicName, CharacteristicDefinition> Characteristics;

    public VariantsFileSerializer(IImmutableDictionary<CharacteristicName, CharacteristicDefinition> characteristics)
    {
        Characteristics = characteristics;
    }

    public ValidationResult<VariantsFile<CharacteristicValue>, ValidationError> Deserialize(string json)
    {
        VariantsFileJson jsonObject;
        try
        {
            // Newtonsoft reports malformed text with JsonException subclasses, while the literal
            // text null deserializes to null without throwing, so both cases fall through to the
            // same error below.
            jsonObject = JsonConvert.DeserializeObject<VariantsFileJson>(json);
        }
        catch (JsonException)
        {
            jsonObject = null;
        }

        // Malformed JSON, or a JSON document that is just null.
        if (jsonObject == null)
        {
            var parsingError
                = new ValidationError("Provided variants file contains invalid JSON");

            return ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>
                .Error(parsingError);
        }

        return ValidateVariantsFile(jsonObject);
    }

    private ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>
        ValidateVariantsFile(VariantsFileJson json)
    {
        // A missing variants property gives null and is rejected, but an empty list passes to
        // ValidateVariants.
        var variants = json.variants;

        var noVariantsError =
            new ValidationError("Provided variants file does not contain any variants");

        return (variants != null
                ? ValidationResult<List<VariantDefinitionJson>, ValidationError>
                    .Success(variants)
                : ValidationResult<List<VariantDefinitionJson>, ValidationError>
                    .Error(noVariantsError))
            .Bind(ValidateVariants);
    }

    private ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>
        ValidateVariants(List<VariantDefinitionJson> variants)
    {
        // First pass checks each variant alone; it must run first because later passes call Trim
        // on titles and enumerate defaults, which would throw on null.
        return ValidationResult
            .Traverse(variants, v =>
            {
                if (string.IsNullOrWhiteSpace(v.title))
                {
                    var emptyNameError = new ValidationError("Variant title cannot be empty");

                    return ValidationResult<Unit, ValidationError>.Error(emptyNameError);
                }
                else if (v.defaults == null)
                {
                    var variantDefaultNullErrorString
                        = $"Variant {v.title} does not contain defaults";

                    var variantDefaultNullError
                        = new ValidationError(variantDefaultNullErrorString);

                    return ValidationResult<Unit, ValidationError>
                        .Error(variantDefaultNullError);
                }
                else
                {
                    // Compares distinct symbols with the entry count: symbols a, a, b give 2
                    // against 3, so the variant is rejected. Two entries with null symbols also
                    // count as a repeat.
                    var duplicateCharacteristics
                        = v.defaults.Select(d => d.symbol).Distinct().Count() 
                        != v.defaults.Count;

                    if (duplicateCharacteristics)
                    {
                        var duplicateCharacteristicErrorString
                            = $"Variant {v.title} contains duplicate defaults";

                        var duplicateCharacteristicError
                            = new ValidationError(duplicateCharacteristicErrorString);

                        return ValidationResult<Unit, ValidationError>
                            .Error(duplicateCharacteristicError);
                    }
                    else
                    {
                        return new Unit();
                    }
                }
            }).Bind(_ =>
            {
                // Titles are trimmed before comparing with the default case-sensitive comparer, so
                // "Base" and " Base " collide while "base" and "Base" do not.
                var variantNames = variants.Select(v => v.title.Trim());

                var uniqueNames
                    = variantNames.Distinct().Count() == variants.Count;

                var duplicateError
                    = new ValidationError("Variant names must be unique");

                return uniqueNames
                    ? new Unit()
                    : ValidationResult<Unit, ValidationError>
                        .Error(duplicateError);
            }).Bind(_ =>
            {
                var validatedVariants
                    = ValidationResult.Traverse(variants, v =>
                    {
                        // The trimmed title becomes the variant's name, matching the uniqueness
                        // check above.
                        var variantName = new VariantName(v.title.Trim());

                        // Repeated symbols were rejected in the first pass, so ToDictionary meets
                        // no repeated key here. A default without a symbol names no characteristic
                        // and is never read.
                        var defaults
                            = v.defaults.Where(d => d.symbol != null).ToDictionary(d => d.symbol);

                        return ValidateVariantDefaults(variantName, defaults);
                    }).Select(vs =>
                    {
                        // Validated variants keep the order they had in the input.
                        var variantsList
                            = vs.ToImmutableList();

                        return new VariantsFile<CharacteristicValue>(variantsList);
                    });

                return validatedVariants.Bind(variantsFile =>
                {
                    // Built from the same characteristics and the fully validated file; only its
                    // VariantCount is used here.
                    var variantIdentifier = new VariantIdentifier<CharacteristicValue,
                        CharacteristicDefinition>(Characteristics, variantsFile);

                    // A count of zero is reported as no classifiers being defined.
                    if (variantIdentifier.VariantCount == 0)
                    {
                        var noClassifiersError
                            = new ValidationError("No variant classifiers have been defined");

                        return ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>.Error(noClassifiersError);
                    }

                    // Any count other than the number of variants is reported as classifiers not
                    // telling all variants apart; for example 3 variants with a count of 2 fails.
                    if (variantIdentifier.VariantCount != variantsFile.Variants.Count)
                    {
                        var inadequateClassifiersError
                            = new ValidationError("Variant classifiers do not uniquely identify all variants");

                        return ValidationResult<VariantsFile<CharacteristicValue>, ValidationError>.Error(inadequateClassifiersError);
                    }

                    return variantsFile;
                });
            });
    }

    private ValidationResult<Variant<CharacteristicValue>, ValidationError>
        ValidateVariantDefaults(VariantName variantName,
            IDictionary<string, VariantDefaultJson> defaults)
    {
        // Loops over the characteristic definitions rather than the defaults, so a missing default
        // is an error while a default whose symbol names no characteristic is ignored.
        return ValidationResult.Traverse(Characteristics.Values, characteristic =>
        {
            if (!defaults.TryGetValue(characteristic.Name, out var json))
            {
                var missingDefaultErrorString
                    = $"Variant {variantName.Value} does not" +
                        $" contain a default value for characteristic" +
                        $" {characteristic.Name.Value}";

                var missingDefaultError
                    = new ValidationError(missingDefaultErrorString);

                return ValidationResult<(CharacteristicValue, CharacteristicVisibility?), ValidationError>.Error(missingDefaultError);
            }
            else
            {
                // The visitor lets each characteristic kind check the JSON entry in its own way.
                var value
                    = characteristic.Accept(new DefaultValueValidator(
                        json, variantName, characteristic.Name));

                var visibilityResult    
                    = GetCharacteristicVisibility(json);

                // Map wraps the value in a function waiting for the visibility, and Apply feeds it
                // the visibility result, so the pair succeeds only when both the value and the
                // visibility succeed.
                return ValidationResult.Map(
                        value => (Func<CharacteristicVisibility?, (CharacteristicValue, CharacteristicVisibility?)>)(visibility => (value, visibility)),
                        value)
                    .Apply(visibilityResult);
            }
        }).Select(x =>
        {
            // Keyed by the name carried on the validated value.
            var characteristics =
                x.ToImmutableDictionary(t => t.Item1.Name, t => t.Item1);

            // Only characteristics with an explicit access string appear in the visibility map;
            // the rest have no entry.
            var visibility = x
                .Where(t => t.Item2 != null)
                .ToImmutableDictionary(t => t.Item1.Name,
                    t => t.Item2!.Value);

            return new Variant<CharacteristicValue>(variantName,
                characteristics, visibility);
        });
    }

    internal static ValidationResult<CharacteristicVisibility?, ValidationError>
        GetCharacteristicVisibility(VariantDefaultJson json)
    {
        // A null or empty access is a success with no visibility, not an error; a whitespace-only
        // string still goes to the validator.
        if (String.IsNullOrEmpty(json.access))
        {
            return ValidationResult<CharacteristicVisibility?, ValidationError>
                .Success(null);
        }
        else
        {
            // The cast lifts the parsed visibility to nullable so it matches the return type used
            // for the empty case.
            return CharacteristicValidatorBase<CharacteristicDefinitionJson>
                .ValidateCharacteristicVisibilityString(json.access)
                .Select(x => (CharacteristicVisibility? )x);
        }
    }
}
