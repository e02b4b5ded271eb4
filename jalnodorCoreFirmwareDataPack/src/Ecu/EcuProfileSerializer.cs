/*
 * Turns ECU profile JSON text into a validated EcuProfile. Deserialize parses the text with
 * Newtonsoft and hands the result to ValidateEcuProfile, which chains its checks through
 * ValidationResult.Bind: the characteristics list must be present, ValidateCharacteristics checks
 * each entry through CharacteristicValidator, names must be unique, and then the major and minor
 * version strings are parsed. The errors for one characteristic are folded into a single message
 * that names its symbol. No state is shared, and every method is static.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;
using Newtonsoft.Json;

namespace jalnodor.Core.FirmwareDataPack.Ecu;

public static class EcuProfileSerializer
{
    /// <summary>
    /// A parse failure, whether an exception or a null result, yields the same single error, and
    /// every later check is left to ValidateEcuProfile.
    /// </summary>
    public static ValidationResult<EcuProfile, ValidationError> Deserialize(string json)
    {
        // Newtonsoft returns null for input such as the JSON literal null; malformed text is
        // treated the same.
        EcuProfileJson? profile;
        try
        {
            profile = JsonConvert.DeserializeObject<EcuProfileJson>(json);
        }
        catch (JsonException)
        {
            profile = null;
        }

        if (profile is null)
        {
            return ValidationResult<EcuProfile, ValidationError>.Error(new ValidationError("Provided ECU profile contains invalid JSON"));
        }

        return ValidateEcuProfile(profile);
    }

    private static ValidationResult<EcuProfile, ValidationError> ValidateEcuProfile(EcuProfileJson json)
    {
        // The innermost Bind comes first, so the order is: characteristics present, each entry
        // validated, names unique, then versions. Uniqueness compares the number of distinct names
        // with the list length, so names A, B, A give 2 against 3 and an error.
        return ValidationResult
               .Bind(
                    ValidationResult
                        .Bind(
                            ValidationResult
                                .Bind(
                                    json.characteristics is not null
                                        ? ValidationResult<List<CharacteristicDefinitionJson>, ValidationError>.Success(json.characteristics)
                                        : ValidationResult<List<CharacteristicDefinitionJson>, ValidationError>.Error(new ValidationError("Provided ECU profile contains invalid JSON. Characteristics are missing")),
                                    ValidateCharacteristics),
                            (ImmutableList<CharacteristicDefinition> characteristics) => ValidationResult
                                .Map(
                                     characteristics
                                         .Select(c => c.Name)
                                         .ToHashSet().Count != characteristics.Count
                                         ? ValidationResult<Unit, ValidationError>.Error(new ValidationError("Characteristic symbols must be unique"))
                                         : new Unit(),
                                     (Unit _) => characteristics)),
                    (ImmutableList<CharacteristicDefinition> characteristics) =>
                    {
                        // TryParse accepts only whole numbers, so "3" gives 3 while "3.1" or a
                        // missing field gives the error.
                        ValidationResult<int, ValidationError> majorVersionResult = int.TryParse(json.major_version, out int major)
                                                ? major
                                                : ValidationResult<int, ValidationError>.Error(new ValidationError("Major version must be an integer"));
                        ValidationResult<int, ValidationError> minorVersionResult = int.TryParse(json.minor_version, out int minor)
                                                ? minor
                                                : ValidationResult<int, ValidationError>.Error(new ValidationError("Minor version must be an integer"));
                        // ToImmutableDictionary throws on duplicate keys, which is why the
                        // uniqueness check has to come before this step.
                        ImmutableDictionary<CharacteristicName, CharacteristicDefinition> characteristicsByName
                            = characteristics.ToImmutableDictionary(c => c.Name);

                        // Apply feeds the minor result into the curried constructor that is mapped
                        // over the major result, so both parses take part; for "1" and "4" the
                        // profile gets version 1.4.
                        return ValidationResult.Apply(
                            ValidationResult
                                .Map<int, System.Func<int, EcuProfile>, ValidationError>(
                                     (int majorVersion) => (int minorVersion) => new EcuProfile(
                                         new System.Version(majorVersion, minorVersion),
                                         characteristics,
                                         characteristicsByName),
                                     majorVersionResult),
                            minorVersionResult);
                    });
    }

    /// <summary>
    /// Each entry's zero-based position becomes its sortOrder, so the first characteristic gets 0.
    /// Sequence turns the per-entry results into one result over a list, which is then copied into
    /// an ImmutableList.
    /// </summary>
    private static ValidationResult<ImmutableList<CharacteristicDefinition>, ValidationError> ValidateCharacteristics(IEnumerable<CharacteristicDefinitionJson> characteristics)
    {
        return ValidationResult
               .Map(
                    ValidationResult.Sequence(
                        characteristics
                            .Select(
                                 (json, sortOrder) => ValidationResult
                                                      .MapErrors(ValidateCharacteristic(json, sortOrder),
                                                                 es =>
                                                                 {
                                                                     // Distinct drops repeated errors and each remaining
                                                                     // message becomes an indented dash line, so errors
                                                                     // x, x and y on symbol S become one error with the
                                                                     // header followed by lines "- x" and "- y".
                                                                     string error = string.Join(System.Environment.NewLine,
                                                                                                es.Distinct()
                                                                                                  .Select(e => "    - " + e.HumanFriendlyMessage));
                                                                     return ImmutableList.Create(new ValidationError(
                                                                                                     $"Characteristic {json.symbol} has the following errors:{System.Environment.NewLine}{error}"));
                                                                 }))),
                    (List<CharacteristicDefinition> cs) => cs.ToImmutableList());
    }

    /// <summary>
    /// Public so one characteristic can be checked on its own; a new CharacteristicValidator is
    /// built on every call.
    /// </summary>
    public static ValidationResult<CharacteristicDefinition, ValidationError> ValidateCharacteristic(CharacteristicDefinitionJson json,
                                                                                                     int sortOrder)
    {
        return new CharacteristicValidator(json, sortOrder).Validate();
    }
}
