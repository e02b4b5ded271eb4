namespace jalnodor.Configs.Sensor;

/// <summary>
/// Which value field of a CharacteristicDto is used; SecurityCode stands for the three licence ids.
/// </summary>
public enum Type
{
    Number,
    Hex,
    PointMap,
    Enum,
    Text,
    SecurityCode
}
