using jalnodor.Core.FirmwareDataPack.Sensor;

namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// A sensor's configuration: values of the characteristics its data pack defines.
/// </summary>
public record SensorConfig(IEnumerable<CharacteristicValue> Characteristics);
