/*
 * Converts sensor characteristics between typed CharacteristicValue objects and a flat list of
 * CharacteristicDto entries, in both directions. CreateCharacteristicValues reads DTO entries into
 * values and expands a security code alias into three numeric ids. FromSensorConfig and
 * FromProject go the other way: they match each value to its GATT definition by name, rebuild the
 * security code from the three ids, drop those ids and any entry the variant's visibility or the
 * license hides, and sort by SortOrder. FromSensorConfig fails on the first problem, while
 * FromProject drops what it cannot resolve.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using jalnodor.Core.Data;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Utilities;

namespace jalnodor.Configs.Sensor;

public record SensorConfigDto(IEnumerable<CharacteristicDto> characteristics)
{
    /// <summary>
    /// Stops at the first failure and returns only that error, discarding any values gathered so
    /// far. The result list is also passed to ApplySecurityCodeAlias, which appends to it directly.
    /// </summary>
    public static Result<IEnumerable<CharacteristicValue>, string> CreateCharacteristicValues(
        SensorConfigDto? dto,
        LicenseCheck licenseCheck)
    {
        var result = new List<CharacteristicValue>();
        // A null dto or null list gives a successful empty list.
        if (dto?.characteristics != null)
        {
            foreach (CharacteristicDto characteristic in dto.characteristics)
            {
                if (characteristic.name != null)
                {
                    var name = new CharacteristicName(characteristic.name);
                    try
                    {
                        // A SecurityCode entry whose securityCodeValue is null is skipped without
                        // error, because the switch below maps it to null.
                        if (characteristic.type == Type.SecurityCode && characteristic.securityCodeValue != null)
                        {
                            // A code that is no known alias fails the whole conversion.
                            var alias = ApplySecurityCodeAlias(characteristic.securityCodeValue, result, licenseCheck);
                            // On success the alias call returns this same result list, already
                            // extended, so there is nothing to merge.
                            if (!alias.IsSuccess)
                            {
                                return alias;
                            }
                        }

                        // SecurityCode has no arm here, so value is null and the code itself is never
                        // added; only the three ids above reach the device. No-name entries and
                        // entries with no value for their type are skipped.
                        CharacteristicValue? value = characteristic.type switch
                        {
                            Type.Number when characteristic.numberValue != null => new CharacteristicValue.Number(
                                name, characteristic.numberValue.Value),
                            Type.Hex when characteristic.hexValue != null => new CharacteristicValue.Array(
                                name, HexStringToByteArray(characteristic.hexValue)),
                            Type.PointMap when characteristic.pointMapValue != null =>
                                new CharacteristicValue.PointMap(
                                    name, CharacteristicValue.PointMap.PointMapInputType.Seconds,
                                    BitConverter.GetBytes((uint)characteristic.pointMapValue.Value).Reverse()
                                        .ToArray()),
                            Type.Enum when characteristic.enumValue != null => new CharacteristicValue.Enum(
                                name, characteristic.enumValue),
                            Type.Text when characteristic.textValue != null => new CharacteristicValue.Text(
                                name, characteristic.textValue),
                            _ => null
                        };
                        // For PointMap, the value is cast to uint and its four bytes are reversed.
                        // On a little-endian host 258 gives [02,01,00,00], reversed to
                        // [00,00,01,02].
                        if (value != null)
                        {
                            result.Add(value);
                        }
                    }
                    catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or ArgumentException)
                    {
                        // FormatException is thrown by HexStringToByteArray for a bad prefix or
                        // length, or by Convert.FromHexString for non-hex characters. The message
                        // names the characteristic that failed.
                        return Result<IEnumerable<CharacteristicValue>, string>.Error(
                            $"The value {name.Value} can not be written because it is not valid (overflow...)");
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Turns a code into its three ids through SecurityCodeAlias with the license check and appends
    /// them as Number values, in manufacturer, series, team order. Two security code entries in one
    /// DTO append the three ids twice.
    /// </summary>
    private static Result<IEnumerable<CharacteristicValue>, string> ApplySecurityCodeAlias(
        string securityCode,
        List<CharacteristicValue> characteristicValues,
        LicenseCheck licenseCheck)
    {
        SecurityCodeAlias.SecurityCodeId? builtInValues =
            SecurityCodeAlias.GetValuesForAlias(securityCode, licenseCheck);
        if (builtInValues == null)
        {
            return Result<IEnumerable<CharacteristicValue>, string>.Error("Unknown security code");
        }

        var manu = new CharacteristicName("MANUFACTURER_ID");
        characteristicValues.Add(
            new CharacteristicValue.Number(manu, builtInValues.manu));
        var series = new CharacteristicName("SERIES_ID");
        characteristicValues.Add(
            new CharacteristicValue.Number(series, builtInValues.seriesId));
        var team = new CharacteristicName("TEAM_ID");
        characteristicValues.Add(
            new CharacteristicValue.Number(team, builtInValues.teamId));

        return characteristicValues;
    }

    /// <summary>
    /// Needs a "0x" prefix, at least one byte of digits and an even total length, so each byte has
    /// two digits. "0x0A1B" gives [0x0A,0x1B]; "0x" and "0xABC" throw FormatException.
    /// </summary>
    private static byte[] HexStringToByteArray(string hexString)
            {
                if (!hexString.StartsWith("0x") || hexString.Length < 4 || hexString.Length % 2 > 0)
                {
                    throw new FormatException();
                }

                return Convert.FromHexString(hexString.AsSpan(2, hexString.Length - 2));
            }

    /// <summary>
    /// Inverse of HexStringToByteArray. Convert.ToHexString writes uppercase digits, so [0x0A,0x1B]
    /// gives "0x0A1B". An empty array throws rather than returning a bare "0x".
    /// </summary>
    public static string ByteArrayToHexString(byte[] bytes)
            {
                if (bytes.Length == 0)
                {
                    throw new FormatException();
                }

                return "0x" + Convert.ToHexString(bytes);
            }

    /// <summary>
    /// Builds the DTO view of a configuration read from a sensor. Any name missing from the GATT
    /// file, a missing or unconvertible id triple, or a failed value conversion makes the whole
    /// call return an error.
    /// </summary>
    public static Result<SensorConfigDto, string> FromSensorConfig(
        SensorConfigProvider.GetConfigResult getConfigResult,
        LicenseCheck licenseCheck)
    {
        var dataPack = getConfigResult.DataPack;
        var sensorConfig = getConfigResult.SensorConfig;
        var variantName = getConfigResult.VariantName;

        GattFile gattFile = dataPack.GattFile;
        // Each value is matched to its definition by name, and an unknown name yields an error
        // naming it. The Dictionary constructor throws ArgumentException if two values resolve to
        // the same definition.
        Result<Dictionary<CharacteristicDefinition, CharacteristicValue>, string> traversedResult =
            sensorConfig.Characteristics
                .Traverse(v => gattFile.CharacteristicsByName.TryGetValue(new CharacteristicName(v.Name),
                                   out CharacteristicDefinition? definition)
                               ? new KeyValuePair<CharacteristicDefinition, CharacteristicValue>(definition, v)
                               : Result<KeyValuePair<CharacteristicDefinition, CharacteristicValue>, string>.Error(
                                   $"Characteristic {v.Name} not found")
                )
                .Map(kvps => new Dictionary<CharacteristicDefinition, CharacteristicValue>(kvps)
                );
        if (!traversedResult.IsSuccess)
        {
            return Result<SensorConfigDto, string>.Error(traversedResult.ForceError());
        }

        Dictionary<CharacteristicDefinition, CharacteristicValue> characteristics = traversedResult.Force();

        // Any id that is absent stays null, which makes the pattern below fail and leaves
        // securityCode null.
        characteristics.TryGetValue(gattFile.ManufacturerId, out CharacteristicValue? manuId);
        characteristics.TryGetValue(gattFile.SeriesId, out CharacteristicValue? seriesId);
        characteristics.TryGetValue(gattFile.TeamId, out CharacteristicValue? teamId);

        string? securityCode;
        try
        {
            // All three ids must be Number values. An OverflowException from Convert.ToInt64 is
            // caught below and also ends with securityCode set to null.
            securityCode = manuId is CharacteristicValue.Number manu &&
                           seriesId is CharacteristicValue.Number series &&
                           teamId is CharacteristicValue.Number team
                // Do overflow and safety checks
                ? SecurityCodeAlias.FromValues(Convert.ToInt64(manu.Value), Convert.ToInt64(series.Value),
                    Convert.ToInt64(team.Value), licenseCheck)
                : null;
        }
        catch (OverflowException)
        {
            securityCode = null;
        }

        // Here a missing code is fatal; FromProject instead just leaves the SECURITY_CODE entry
        // out.
        if (securityCode == null)
        {
            return Result<SensorConfigDto, string>.Error(
                "Invalid security code because of invalid ManufacturerId, SeriesId and/or TeamId");
        }

        Result<List<CharacteristicDto>, string> convertResults = characteristics
            .Where(kvp =>
            {
                CharacteristicDefinition definition = kvp.Key;
                CharacteristicValue value = kvp.Value;
                // The three ids are already carried by SECURITY_CODE, so listing them again would
                // duplicate them. Definitions that cannot be read are also left out.
                if (value.Name.Value.Equals("MANUFACTURER_ID") ||
                    value.Name.Value.Equals("SERIES_ID") ||
                    value.Name.Value.Equals("TEAM_ID")
                    || !definition.CanRead
                   )
                {
                    return false;
                }

                CharacteristicVisibility visibility =
                    dataPack.GetCharacteristicVisibilityForVariant(definition, variantName);
                // The entry is kept only if the license allows the visibility that the data pack
                // gives this definition for the current variant.
                return licenseCheck.AccessOfCharacteristicAllowed(visibility);
            })
            .OrderBy(kvp => kvp.Key.SortOrder)
            .Select(
                kvp => kvp.Value.Accept(
                    new CharacteristicValueToCharacteristicDtoConverter(kvp.Key)))
            .Sequence();

        // A failed visitor conversion for any kept entry fails the whole result.
        if (!convertResults.IsSuccess)
        {
            return Result<SensorConfigDto, string>.Error(convertResults.ForceError());
        }

        List<CharacteristicDto> allCharacteristics = convertResults.Force();

        // Type SecurityCode with the code as its value, the shape CreateCharacteristicValues
        // expects when turning it back into ids.
        var securityCodeCharacteristic = new CharacteristicDto("SECURITY_CODE",
            "Security Code",
            "The security code",
            "Security",
            true,
            true
            , Type.SecurityCode, null, null, null, null
            , securityCode, null, null, null, null,
            null, null, null, null);

        // Read-only enum entry whose options are every variant name in the data pack. A null
        // variantName is shown as "Unknown Variant".
        var variantCharacteristic = new CharacteristicDto("Variant",
            "Factory configuration",
            null,
            "Firmware",
            true,
            false, Type.Enum, null, null, null
            , variantName?.Value ?? "Unknown Variant", null, null, null, null, null,
            dataPack.VariantsFile.Variants.Select(x => x.Name.Value).ToArray(), null,
            null, null);

        // The second Prepend puts Variant in front, so the order is Variant, SECURITY_CODE, then
        // the other entries by SortOrder.
        return new SensorConfigDto(allCharacteristics.Prepend(securityCodeCharacteristic)
            .Prepend(variantCharacteristic));
    }

    /// <summary>
    /// Lenient counterpart for stored project values. Unknown names and failed conversions are
    /// dropped, not reported, and an invalid id triple only leaves out SECURITY_CODE. It adds no
    /// Variant entry.
    /// </summary>
    public static SensorConfigDto FromProject(
        ISensorFirmwareDataPackRepository.SensorDataPack dataPack,
        VariantName? variantName,
        ConfigurationLayer configurationLayer, LicenseCheck licenseCheck)
    {
        var gattFile = dataPack.GattFile;
        // Each stored value is rebuilt with ToSensorCharacteristicValue under its own name before
        // pairing it with its definition.
        Dictionary<CharacteristicDefinition, CharacteristicValue> characteristics =
            configurationLayer.Values
                .Select(kvp =>
                {
                    var characteristicName = new CharacteristicName(kvp.Key);
                    return gattFile.CharacteristicsByName.TryGetValue(characteristicName,
                               out CharacteristicDefinition? definition)
                        ? Result<KeyValuePair<CharacteristicDefinition, CharacteristicValue>, string>.Success(
                            new KeyValuePair<CharacteristicDefinition, CharacteristicValue>(definition,
                                kvp.Value.ToSensorCharacteristicValue(
                                    characteristicName)))
                        : Result<KeyValuePair<CharacteristicDefinition, CharacteristicValue>, string>.Error(
                            $"Characteristic {kvp.Key} not found");
                })
                .Where(x => x.IsSuccess)
                .Sequence()
                .Map(kvps => new Dictionary<CharacteristicDefinition, CharacteristicValue>(kvps))
                .Force();

        characteristics.TryGetValue(gattFile.ManufacturerId, out CharacteristicValue? manuId);
        characteristics.TryGetValue(gattFile.SeriesId, out CharacteristicValue? seriesId);
        characteristics.TryGetValue(gattFile.TeamId, out CharacteristicValue? teamId);

        string? securityCode;
        try
        {
            // Same rebuild as in FromSensorConfig: anything other than three Number values, or an
            // overflow, leaves securityCode null.
            securityCode = manuId is CharacteristicValue.Number manu &&
                           seriesId is CharacteristicValue.Number series &&
                           teamId is CharacteristicValue.Number team
                // Do overflow and safety checks
                ? SecurityCodeAlias.FromValues(Convert.ToInt64(manu.Value), Convert.ToInt64(series.Value),
                    Convert.ToInt64(team.Value), licenseCheck)
                : null;
        }
        catch (OverflowException)
        {
            securityCode = null;
        }

        List<CharacteristicDto> allCharacteristics = characteristics
            .Where(kvp =>
            {
                CharacteristicDefinition definition = kvp.Key;
                CharacteristicValue value = kvp.Value;
                // Unlike FromSensorConfig, entries must also be writable, since project values are
                // meant to be written back.
                if (value.Name.Value.Equals("MANUFACTURER_ID") ||
                    value.Name.Value.Equals("SERIES_ID") ||
                    value.Name.Value.Equals("TEAM_ID")
                    || !definition.CanWrite || !definition.CanRead
                   )
                {
                    return false;
                }

                CharacteristicVisibility visibility =
                    dataPack.GetCharacteristicVisibilityForVariant(definition, variantName);
                return licenseCheck.AccessOfCharacteristicAllowed(visibility);
            })
            .OrderBy(kvp => kvp.Key.SortOrder)
            .Select(
                kvp => kvp.Value.Accept(
                    new CharacteristicValueToCharacteristicDtoConverter(kvp.Key)))
            .Where(x => x.IsSuccess)
            .Sequence()
            .Force();

        // Without a valid id triple the list simply has no SECURITY_CODE entry.
        if (securityCode != null)
        {
            var securityCodeCharacteristic = new CharacteristicDto("SECURITY_CODE",
                "Security Code",
                "The security code",
                "Security",
                true,
                true
                , Type.SecurityCode, null, null, null, null
                , securityCode, null, null, null, null,
                null, null, null, null);

            // Placed first, ahead of the entries sorted by SortOrder.
            allCharacteristics.Insert(0, securityCodeCharacteristic);
        }

        return new SensorConfigDto(allCharacteristics);
    }
}
