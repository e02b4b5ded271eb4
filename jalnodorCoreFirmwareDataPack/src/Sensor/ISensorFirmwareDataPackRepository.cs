/*
 * Declares the storage contract for sensor firmware data packs, added from GATT text plus a GBL
 * binary, with lookups keyed by sensor type and version and separate latest-pack queries for TPMS
 * and IR. A pack's version and type come from its GATT file, and the GBL bytes are produced only
 * when its retriever delegate is invoked.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

using System;
using System.Collections.Generic;
using System.Linq;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;

public interface ISensorFirmwareDataPackRepository
{
    IEnumerable<SensorDataPackInfo> GetSensorDataPackInfos();

    ValidationResult<Unit, ValidationError> AddSensorDataPack(string gattFile, byte[] gblFile);

    SensorDataPack? TryGetSensorDataPackByVersion(
        SensorType sensorType,
        Version version);

    SensorDataPack GetLatestTpmsDataPack();

    SensorDataPack GetLatestIrDataPack();

    SensorDataPackInfo GetLatestTpmsDataPackInfo();

    SensorDataPackInfo GetLatestIrDataPackInfo();

    public record SensorDataPack(GattFile GattFile, VariantsFile<CharacteristicValue> VariantsFile, Func<byte[]> GblFileRetriever)
    {
        public Version Version => this.GattFile.Version;

        public SensorType SensorType => this.GattFile.SensorType;

        public CharacteristicVisibility GetCharacteristicVisibilityForVariant(CharacteristicDefinition characteristic,
            VariantName? variantName)
        {
            // Resolution matches the ECU pack: a missing or unknown variant name gives the
            // default, and a found variant's overrides win only for the characteristics they list.
            if (variantName is null)
            {
                return characteristic.DefaultVisibility;
            }

            var variant = this.VariantsFile.Variants.FirstOrDefault(x => x.Name == variantName);
            if (variant is null)
            {
                return characteristic.DefaultVisibility;
            }

            return variant.VisibilityOverrides.TryGetValue(characteristic.Name, out var visibility)
                ? visibility
                : characteristic.DefaultVisibility;
        }
    }

    public record SensorDataPackInfo(SensorType SensorType, Version Version,
        IEnumerable<VariantInfo> VariantInfos);
}

public enum SensorType
{
    TPMS,
    IR
}
