/*
 * Holds a sensor or ECU characteristic value in one flat, storable shape, where Kind picks which
 * of Number, Text, Bytes, Numbers and Texts carry the value. The From methods copy a library value
 * in. The To methods rebuild one under a given name, and they throw when the kind belongs to the
 * other side. Number, Text and Enum can go both ways; the remaining kinds belong to one side only.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using EcuValue = jalnodor.Core.FirmwareDataPack.Ecu.CharacteristicValue;
using SensorValue = jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue;

namespace jalnodor.Core.Data;

/// <summary>
/// One stored value of a sensor or ECU characteristic, of any kind; the name is the key it is kept
/// under. Equal when kind and value are.
/// </summary>
public class ConfigurationValue : IEquatable<ConfigurationValue>
{
    /// <summary>
    /// Array and PointMap come only from sensors, and NumberArray and EnumArray only from ECUs. The
    /// first three kinds are shared.
    /// </summary>
    public enum ValueKind
    {
        Number,
        Text,
        Enum,
        Array,
        PointMap,
        NumberArray,
        EnumArray
    }

    /// <summary>
    /// Leaves Kind at Number, its first member, with Number at 0 and the other fields null.
    /// </summary>
    public ConfigurationValue()
    {
    }

    /// <summary>
    /// Builds new collections, so a change to the copy's Bytes, Numbers or Texts leaves the source
    /// as it was.
    /// </summary>
    public ConfigurationValue(ConfigurationValue other)
    {
        Kind = other.Kind;
        Number = other.Number;
        Text = other.Text;
        Bytes = other.Bytes?.ToArray();
        Numbers = other.Numbers?.ToList();
        Texts = other.Texts?.ToList();
    }

    public ValueKind Kind { get; set; }

    public double Number { get; set; }

    /// <summary>
    /// A text, an enum element's name, or a point map's input type.
    /// </summary>
    public string? Text { get; set; }

    public byte[]? Bytes { get; set; }

    public List<double>? Numbers { get; set; }

    public List<string>? Texts { get; set; }

    /// <summary>
    /// A point map keeps the name of its input type in Text and its map in Bytes.
    /// ToSensorCharacteristicValue parses that name back with Enum.Parse.
    /// </summary>
    public static ConfigurationValue FromSensorCharacteristicValue(SensorValue value) => value switch
    {
        SensorValue.Number x => new() { Kind = ValueKind.Number, Number = x.Value },
        SensorValue.Text x => new() { Kind = ValueKind.Text, Text = x.Value },
        SensorValue.Enum x => new() { Kind = ValueKind.Enum, Text = x.Value },
        SensorValue.Array x => new() { Kind = ValueKind.Array, Bytes = x.Value.ToArray() },
        SensorValue.PointMap x => new() { Kind = ValueKind.PointMap, Text = x.InputType.ToString(), Bytes = x.Value.ToArray() },
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// The collection expressions copy the ECU arrays into new lists.
    /// </summary>
    public static ConfigurationValue FromEcuCharacteristicValue(EcuValue value) => value switch
    {
        EcuValue.Number x => new() { Kind = ValueKind.Number, Number = x.Value },
        EcuValue.Text x => new() { Kind = ValueKind.Text, Text = x.Value },
        EcuValue.Enum x => new() { Kind = ValueKind.Enum, Text = x.Value },
        EcuValue.NumberArray x => new() { Kind = ValueKind.NumberArray, Numbers = [.. x.Values] },
        EcuValue.EnumArray x => new() { Kind = ValueKind.EnumArray, Texts = [.. x.Values] },
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Throws for the kinds only ECUs have.
    /// </summary>
    public SensorValue ToSensorCharacteristicValue(CharacteristicName name) => Kind switch
    {
        ValueKind.Number => new SensorValue.Number(name, Number),
        ValueKind.Text => new SensorValue.Text(name, Text!),
        ValueKind.Enum => new SensorValue.Enum(name, Text!),
        ValueKind.Array => new SensorValue.Array(name, Bytes!.ToArray()),
        ValueKind.PointMap => new SensorValue.PointMap(name, System.Enum.Parse<SensorValue.PointMap.PointMapInputType>(Text!), Bytes!.ToArray()),
        _ => throw new InvalidOperationException($"{name} holds an ECU value ({Kind}), not a sensor value.")
    };

    /// <summary>
    /// Throws for the kinds only sensors have.
    /// </summary>
    public EcuValue ToEcuCharacteristicValue(CharacteristicName name) => Kind switch
    {
        ValueKind.Number => new EcuValue.Number(name, Number),
        ValueKind.Text => new EcuValue.Text(name, Text!),
        ValueKind.Enum => new EcuValue.Enum(name, Text!),
        ValueKind.NumberArray => new EcuValue.NumberArray(name, [.. Numbers!]),
        ValueKind.EnumArray => new EcuValue.EnumArray(name, [.. Texts!]),
        _ => throw new InvalidOperationException($"{name} holds a sensor value ({Kind}), not an ECU value.")
    };

    /// <summary>
    /// double.Equals counts two NaN values as equal, which == does not. Collections are compared
    /// item by item in order.
    /// </summary>
    public bool Equals(ConfigurationValue? other) =>
        other is not null && Kind == other.Kind && Number.Equals(other.Number) && Text == other.Text
        && SameItems(Bytes, other.Bytes) && SameItems(Numbers, other.Numbers) && SameItems(Texts, other.Texts);

    public override bool Equals(object? obj) => Equals(obj as ConfigurationValue);

    /// <summary>
    /// Leaves the collections out, so values that differ only in their arrays share a hash. Equal
    /// values still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Number, Text);

    /// <summary>
    /// A null sequence equals only null. For example, null against an empty list gives false, and
    /// [1,2] against [1,2] gives true.
    /// </summary>
    private static bool SameItems<T>(IEnumerable<T>? a, IEnumerable<T>? b) => a is null ? b is null : b is not null && a.SequenceEqual(b);
}
