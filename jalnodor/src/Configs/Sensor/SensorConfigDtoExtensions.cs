using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Utilities;

namespace jalnodor.Configs.Sensor;

public static class SensorConfigDtoExtensions
{
    /// <summary>
    /// The values of a configuration as its holder calls for them; a missing one has none.
    /// </summary>
    public static Result<IEnumerable<CharacteristicValue>, string> CreateCharacteristicValues(this SensorConfigDto? dto,
        LicenseCheck licenseCheck) => SensorConfigDto.CreateCharacteristicValues(dto, licenseCheck);
}
