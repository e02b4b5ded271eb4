using System.Collections.Immutable;
using jalnodor.Core.FirmwareDataPack.Common;

namespace jalnodor.Core.FirmwareDataPack.Ecu;

/// <summary>
/// A validated ECU profile: its characteristics in file order, and the same by name.
/// </summary>
public record EcuProfile(
    Version Version,
    ImmutableList<CharacteristicDefinition> Characteristics,
    ImmutableDictionary<CharacteristicName, CharacteristicDefinition> CharacteristicsByName);

/// <summary>
/// Property names match the JSON keys of an ECU profile; the same file also holds the variants.
/// </summary>
public class EcuProfileJson
{
    public List<CharacteristicDefinitionJson>? characteristics { get; set; }
    public string? major_version { get; set; }
    public string? minor_version { get; set; }
}

/// <summary>
/// ECU-specific fields added on top of the common characteristic definition.
/// </summary>
public class CharacteristicDefinitionJson : CommonCharacteristicDefinitionJson
{
    public CharacteristicTypeJson type { get; set; }
}
