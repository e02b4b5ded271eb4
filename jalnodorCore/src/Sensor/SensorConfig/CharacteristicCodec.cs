/*
 * Turns a characteristic's raw bytes into a typed value and back, choosing the path by the
 * definition's kind. Decode matches on the definition alone, while Encode matches on the
 * definition and the value together, so a value of another kind than its definition gives an
 * error. Numbers decode through ToNumber and encode through the definition's converter.
 */
using System.Numerics;
using System.Text;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Utilities;

namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// A characteristic's bytes as the value its definition gives them, and back: numbers through the
/// definition's scale, size, sign and byte order; texts as UTF-8 padded with zeros to the size;
/// enum elements as their byte; arrays and point maps as they are.
/// </summary>
internal static class CharacteristicCodec
{
    /// <summary>
    /// An enum decodes only from exactly one byte that an element maps to, and any other length or
    /// byte gives an error with the bytes in hex. Trailing zero characters are cut from texts, so
    /// the padding Encode adds does not come back. Any kind not matched above decodes as an array.
    /// </summary>
    public static Result<CharacteristicValue, string> Decode(CharacteristicDefinition definition, byte[] bytes) => definition switch
    {
        CharacteristicDefinition.Number d => new CharacteristicValue.Number(d.Name, ToNumber(d.ValueConverter, bytes)),
        CharacteristicDefinition.Text d => new CharacteristicValue.Text(d.Name, Encoding.UTF8.GetString(bytes).TrimEnd('\0')),
        CharacteristicDefinition.Enum d => d.Values.FirstOrDefault(x => bytes.Length == 1 && x.Item2 == bytes[0]) is { } element
            ? new CharacteristicValue.Enum(d.Name, element.Item1.Value)
            : Result<CharacteristicValue, string>.Error($"{d.Name} holds no element of its enum: {Convert.ToHexString(bytes)}"),
        CharacteristicDefinition.PointMap d => new CharacteristicValue.PointMap(d.Name, CharacteristicValue.PointMap.PointMapInputType.Physical, bytes),
        _ => new CharacteristicValue.Array(definition.Name, bytes)
    };

    /// <summary>
    /// A text longer than the size in UTF-8 bytes, or an enum value that no element has, falls to
    /// the error arm; "ab" with size 4 encodes as 61 62 00 00.
    /// </summary>
    public static Result<byte[], string> Encode(CharacteristicDefinition definition, CharacteristicValue value) => (definition, value) switch
    {
        (CharacteristicDefinition.Number d, CharacteristicValue.Number v) => d.ValueConverter.NumberToRaw(v.Value),
        (CharacteristicDefinition.Text d, CharacteristicValue.Text v) when Encoding.UTF8.GetBytes(v.Value) is var text && text.Length <= d.Size =>
            text.Concat(new byte[d.Size - text.Length]).ToArray(),
        (CharacteristicDefinition.Enum d, CharacteristicValue.Enum v) when d.Values.FirstOrDefault(x => x.Item1.Value == v.Value) is { } element =>
            new[] { element.Item2 },
        (CharacteristicDefinition.Array, CharacteristicValue.Array v) => v.Value,
        (CharacteristicDefinition.PointMap, CharacteristicValue.PointMap v) => v.GetBytes(CharacteristicValue.PointMap.PointMapOutputType.Iot),
        _ => Result<byte[], string>.Error($"{value} does not fit the definition of {definition.Name}")
    };

    private static double ToNumber(CharacteristicDefinition.NumberValueConverter converter, byte[] bytes)
    {
        // The bytes form one integer of any length: FF FF gives -1 when signed and 65535 when
        // unsigned, and the scale then multiplies it.
        var raw = new BigInteger(bytes, isUnsigned: !converter.Signed, isBigEndian: converter.BigEndian);
        return (double)raw * converter.Scale;
    }
}
