using System.Collections.Immutable;
using jalnodor.Core.FirmwareDataPack.Common;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// A validated GATT file. The licence-id characteristics read through to Characteristics.
/// </summary>
public record GattFile(SensorType SensorType, Version Version, Characteristics Characteristics)
{
    public ImmutableDictionary<CharacteristicName, CharacteristicDefinition> CharacteristicsByName => Characteristics.CharacteristicsByName;
    public CharacteristicDefinition.Number ManufacturerId => Characteristics.ManufacturerId;
    public CharacteristicDefinition.Number SeriesId => Characteristics.SeriesId;
    public CharacteristicDefinition.Number TeamId => Characteristics.TeamId;
}

/// <summary>
/// Property names match the JSON keys of a GATT file; the same file also holds the variants.
/// </summary>
public class GattFileJson
{
    public List<CharacteristicDefinitionJson>? characteristics { get; set; }
    public string? major_version { get; set; }
    public string? minor_version { get; set; }
    public string? product_name { get; set; }
}
