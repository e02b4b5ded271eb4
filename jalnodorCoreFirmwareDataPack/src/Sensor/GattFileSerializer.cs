/*
 * Turns GATT file JSON into a validated GattFile, or into validation errors that describe what is
 * wrong. Deserialize parses the text and passes the raw record to ValidateGattFile.
 * ValidateGattFile checks the characteristics list one entry at a time through
 * ValidateCharacteristic and CharacteristicValidator. It then checks that names and UUIDs are
 * unique, that required keys are present, and that three NUMBER characteristics exist. The sensor
 * type and both version strings are validated on their own, and curried constructors join all of
 * these results with Map and Apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities.Validation;
using Newtonsoft.Json;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

using static ValidationResult<Utilities.Unit, ValidationError>;

public static class GattFileSerializer
{
    public static ValidationResult<GattFile, ValidationError> Deserialize(string json)
    {
        // A JSON text whose top-level value is null deserializes to null, and that case is
        // reported as invalid JSON here.
        var gattFileJson = JsonConvert.DeserializeObject<GattFileJson>(json);
        if (gattFileJson is null)
        {
            return ValidationResult<GattFile, ValidationError>.Error(
                new ValidationError("Provided GATT file contains invalid JSON")
            );
        }

        return ValidateGattFile(gattFileJson);
    }

    private static ValidationResult<GattFile, ValidationError> ValidateGattFile(GattFileJson json)
    {
        var characteristicsJson = json.characteristics;
        // The chain runs in order: presence of the list, then each entry, then uniqueness, then
        // required keys. Each Bind step gets the previous step's value.
        var characteristics = (characteristicsJson is not null
                ? ValidationResult<List<CharacteristicDefinitionJson>, ValidationError>.Success(characteristicsJson)
                : ValidationResult<List<CharacteristicDefinitionJson>, ValidationError>.Error(
                    new ValidationError("Provided GATT file contains invalid JSON. Characteristics are missing")
                ))
            .Bind(ValidateCharacteristics)
            .Bind(characteristics =>
            {
                // Uniqueness is tested by comparing the hash-set size with the list size. For
                // example, three entries where two share a name give a set of 2, which is not 3,
                // so an error results.
                var nameDistinctCheck = characteristics.Select(static c => c.Name).ToHashSet().Count == characteristics.Count
                    ? ValidationResult<Utilities.Unit, ValidationError>.Success(new Utilities.Unit())
                    : Error(new ValidationError("Characteristic symbols must be unique"));

                var uuidDistinctCheck = characteristics.Select(static c => c.Uuid).ToHashSet().Count == characteristics.Count
                    ? ValidationResult<Utilities.Unit, ValidationError>.Success(new Utilities.Unit())
                    : Error(new ValidationError("Characteristic UUIDs must be unique"));

                // The dictionary is built only after both checks pass, because
                // ToImmutableDictionary throws on duplicate keys.
                return nameDistinctCheck.Combine(uuidDistinctCheck)
                    .Map(_ => characteristics.ToImmutableDictionary(keySelector: static c => c.Name));
            })
            .Bind(characteristics =>
            {
                // These four keys are checked only for presence, not for type.
                var checkForCharacteristics = (new[] { "VEHICLE_ID", "TYRE_TYPE", "TYRE_SET", "WHEEL_POSITION" })
                    .Select(key =>
                    {
                        characteristics.TryGetValue(new CharacteristicName(key), out var c);
                        // A bare Unit converts implicitly into a successful result.
                        return c is not null
                            ? new Utilities.Unit()
                            : ValidationResult<Utilities.Unit, ValidationError>.Error(
                                new ValidationError($"Required characteristic '{key}' is missing")
                            );
                    })
                    .Aggregate(
                        func: (a, b) => a.Combine(b)
                    );

                // The curried constructor takes the three numbers in the same order as the Apply
                // calls below. Its final Unit parameter only consumes the result of the presence
                // check.
                Func<CharacteristicDefinition.Number, Func<CharacteristicDefinition.Number, Func<CharacteristicDefinition.Number, Func<Utilities.Unit, Characteristics>>>> createCharacteristics =
                    manufacturerId =>
                        seriesId =>
                            teamId =>
                                _ => new Characteristics(characteristics, manufacturerId, seriesId, teamId);

                return ValidationResult.Map(
                        createCharacteristics,
                        GetRequiredCharacteristic<CharacteristicDefinition.Number>(
                            characteristics,
                            "NUMBER",
                            "MANUFACTURER_ID"
                        )
                    )
                    .Apply(
                        GetRequiredCharacteristic<CharacteristicDefinition.Number>(
                            characteristics,
                            "NUMBER",
                            "SERIES_ID"
                        )
                    )
                    .Apply(
                        GetRequiredCharacteristic<CharacteristicDefinition.Number>(
                            characteristics,
                            "NUMBER",
                            "TEAM_ID"
                        )
                    )
                    .Apply(checkForCharacteristics);
            });

        // The int converts implicitly into a success. For example, "2" becomes 2, while "2.0" or
        // null fails TryParse and produces an error.
        var majorVersion = int.TryParse(json.major_version, out var parsedMajorVersion)
            ? parsedMajorVersion
            : ValidationResult<int, ValidationError>.Error(new ValidationError("Major version must be an integer"));

        var minorVersion = int.TryParse(json.minor_version, out var parsedMinorVersion)
            ? parsedMinorVersion
            : ValidationResult<int, ValidationError>.Error(new ValidationError("Minor version must be an integer"));

        // Matching is a case-insensitive substring test, and "tpms" is tested first. So "IR TPMS"
        // becomes TPMS, while "ir temp" becomes IR.
        var maybeSensorType = json.product_name switch
        {
            null => ValidationResult<SensorType, ValidationError>.Error(
                new ValidationError("Product name is missing")
            ),
            var productName when productName.ToLower().Contains("tpms")
                => ValidationResult<SensorType, ValidationError>.Success(SensorType.TPMS),
            var productName when productName.ToLower().Contains("ir")
                => ValidationResult<SensorType, ValidationError>.Success(SensorType.IR),
            _ => ValidationResult<SensorType, ValidationError>.Error(
                new ValidationError("Product name is invalid")
            ),
        };

        // The parameter order must match the Map and Apply order below: sensor type, major
        // version, minor version, then characteristics.
        Func<SensorType, Func<int, Func<int, Func<Characteristics, GattFile>>>> createGattFile =
            sensorType =>
                majorVersion =>
                    minorVersion =>
                        characteristics =>
                            new GattFile(sensorType, new(major: majorVersion, minor: minorVersion), characteristics);

        return ValidationResult.Map(createGattFile, maybeSensorType)
            .Apply(majorVersion)
            .Apply(minorVersion)
            .Apply(characteristics);
    }

    private static ValidationResult<ImmutableList<CharacteristicDefinition>, ValidationError>
        ValidateCharacteristics(
            IEnumerable<CharacteristicDefinitionJson> characteristics
        )
    {
        // The index from Select becomes the sortOrder, so an entry's position in the JSON list
        // (starting at 0) is passed to its validator.
        return characteristics.Select(selector: static (json, sortOrder) => ValidateCharacteristic(json, sortOrder)
                .MapErrors(es =>
                    {
                        // Duplicate messages are dropped, and the rest are folded into one error
                        // per characteristic, each on its own line prefixed "    - ".
                        var errorLines = string.Join(Environment.NewLine, es.Distinct().Select(static e => $"    - {e.HumanFriendlyMessage}"));
                        return ImmutableList.Create(
                            new ValidationError($"Characteristic {json.symbol} has the following errors:{Environment.NewLine}{errorLines}")
                        );
                    }
                )
            )
            .Sequence()
            .Map(static cs => cs.ToImmutableList());
    }

    private static ValidationResult<T, ValidationError> GetRequiredCharacteristic<T>(
        IImmutableDictionary<CharacteristicName, CharacteristicDefinition> characteristics,
        string expectedTypeForErrorMessage,
        string key
    ) where T : CharacteristicDefinition
    {
        characteristics.TryGetValue(new CharacteristicName(key), out var c);
        // A missing key and a key of the wrong definition type get different messages.
        // expectedTypeForErrorMessage is used only in the wrong-type message.
        return c switch
        {
            not null when c is T definition => definition,
            not null => ValidationResult<T, ValidationError>.Error(
                new ValidationError(
                    $"Required characteristic '{key}' is of the wrong type. It must be of type '{expectedTypeForErrorMessage}'")
            ),
            _ => ValidationResult<T, ValidationError>.Error(
                new ValidationError($"Required characteristic '{key}' is missing")
            ),
        };
    }

    public static ValidationResult<CharacteristicDefinition, ValidationError>
        ValidateCharacteristic(
            CharacteristicDefinitionJson json,
            int sortOrder
        )
    {
        return new CharacteristicValidator(json, sortOrder).Validate();
    }
}
