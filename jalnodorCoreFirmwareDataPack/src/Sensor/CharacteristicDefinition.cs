using System.Collections.Immutable;
using System.Numerics;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// One characteristic of a sensor's GATT file: the common properties, the GATT UUID and size,
/// and what its kind adds.
/// </summary>
public abstract record CharacteristicDefinition(CommonProperties Common, CharacteristicDefinition.CommonSensorProperties SensorProperties)
    : CharacteristicDefinitionBase(Common)
{
    public Guid Uuid => SensorProperties.Uuid;
    public CharacteristicSize Size => SensorProperties.Size;

    public abstract T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor);

    public record CommonSensorProperties(Guid Uuid, CharacteristicSize Size);

    public record Number(CommonProperties Common, CommonSensorProperties SensorProperties, NumberValueConverter ValueConverter,
        CharacteristicUnit Unit, NumberFormat NumberFormat) : CharacteristicDefinition(Common, SensorProperties)
    {
        public double Min => ValueConverter.MinValue;
        public double Max => ValueConverter.MaxValue;
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    public record Array(CommonProperties Common, CommonSensorProperties SensorProperties) : CharacteristicDefinition(Common, SensorProperties)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    public record Text(CommonProperties Common, CommonSensorProperties SensorProperties, int? MinLength, int? MaxLength)
        : CharacteristicDefinition(Common, SensorProperties)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// Each element name with its raw byte, in file order; equal when the elements are.
    /// </summary>
    public record Enum(CommonProperties Common, CommonSensorProperties SensorProperties, ImmutableList<Tuple<EnumElementName, byte>> Values)
        : CharacteristicDefinition(Common, SensorProperties)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
        public virtual bool Equals(Enum? other) => base.Equals(other) && Values.SequenceEqual(other!.Values);
        public override int GetHashCode() => base.GetHashCode();
    }

    public record PointMap(CommonProperties Common, CommonSensorProperties SensorProperties) : CharacteristicDefinition(Common, SensorProperties)
    {
        public override T Accept<T>(ICharacteristicDefinitionVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// Turns a number into the bytes the sensor holds: divided by the scale, rounded, and written
    /// in Size bytes, two's complement when signed, big-endian when bigEndian is set.
    /// </summary>
    public record NumberValueConverter
    {
        public NumberValueConverter(CharacteristicSize size, bool signed, bool bigEndian, double scale, double minValue, double maxValue)
        {
            Size = size;
            Signed = signed;
            BigEndian = bigEndian;
            Scale = scale;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public CharacteristicSize Size { get; }
        public bool Signed { get; }
        public bool BigEndian { get; }
        public double Scale { get; }
        public double MinValue { get; }
        public double MaxValue { get; }

        /// <summary>
        /// A value outside MinValue..MaxValue, or whose raw value does not fit in Size bytes, is
        /// an error.
        /// </summary>
        public Result<byte[], string> NumberToRaw(double value)
        {
            if (value < MinValue || value > MaxValue)
                return Result<byte[], string>.Error($"{value} is not between {MinValue} and {MaxValue}");

            var raw = new BigInteger(Math.Round(value / Scale));
            var bits = Size * 8;
            var (lowest, highest) = Signed
                ? (-(BigInteger.One << (bits - 1)), (BigInteger.One << (bits - 1)) - 1)
                : (BigInteger.Zero, (BigInteger.One << bits) - 1);
            if (raw < lowest || raw > highest)
                return Result<byte[], string>.Error($"{value} does not fit in {Size} bytes");

            return Enumerable.Range(0, Size)
                .Select(i => (byte)((raw >> (8 * (BigEndian ? Size - 1 - i : i))) & 0xFF))
                .ToArray();
        }
    }
}
