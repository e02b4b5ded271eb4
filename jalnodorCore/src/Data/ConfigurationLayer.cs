using jalnodor.Core.Ecu.EcuConfig;
using EcuValue = jalnodor.Core.FirmwareDataPack.Ecu.CharacteristicValue;
using SensorValue = jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue;

namespace jalnodor.Core.Data;

/// <summary>
/// The values one level of a project sets (project, vehicle, ECU, tyre set or sensor), by
/// characteristic name. An ECU's layer has the vehicle's as parent, which has the project's.
/// </summary>
public class ConfigurationLayer
{
    public Dictionary<string, ConfigurationValue> Values { get; set; } = new();

    internal ConfigurationLayer? Parent { get; set; }

    public void SetValuesFromEcuConfig(IEnumerable<EcuValue> values)
    {
        foreach (var value in values)
        {
            Values[value.Name] = ConfigurationValue.FromEcuCharacteristicValue(value);
        }
    }

    public void SetValuesFromSensorConfig(IEnumerable<SensorValue> values)
    {
        foreach (var value in values)
        {
            Values[value.Name] = ConfigurationValue.FromSensorCharacteristicValue(value);
        }
    }

    /// <summary>
    /// This layer's own values.
    /// </summary>
    public EcuConfig ToEcuConfigPrivate() => ToEcuConfig([this]);

    /// <summary>
    /// This layer over its parents: a value set lower down wins.
    /// </summary>
    public EcuConfig ToEcuConfigCompiled()
    {
        var layers = new List<ConfigurationLayer>();
        for (var layer = this; layer is not null; layer = layer.Parent)
        {
            layers.Insert(0, layer);
        }
        return ToEcuConfig(layers);
    }

    /// <summary>
    /// The layers' values, each name once: a later layer's value wins.
    /// </summary>
    internal static Dictionary<string, ConfigurationValue> Merge(IEnumerable<ConfigurationLayer> layers)
    {
        var merged = new Dictionary<string, ConfigurationValue>();
        foreach (var (name, value) in layers.SelectMany(l => l.Values))
        {
            merged[name] = value;
        }
        return merged;
    }

    private static EcuConfig ToEcuConfig(IEnumerable<ConfigurationLayer> layers) =>
        new(Merge(layers).Select(x => x.Value.ToEcuCharacteristicValue(new(x.Key))));
}
