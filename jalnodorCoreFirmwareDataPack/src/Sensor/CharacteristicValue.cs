using jalnodor.Core.FirmwareDataPack.Common;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// A value of one sensor characteristic; equal when name and value are, byte arrays included.
/// </summary>
public abstract record CharacteristicValue(CharacteristicName Name)
{
    public abstract T Accept<T>(ICharacteristicValueVisitor<T> visitor);

    public record Number(CharacteristicName Name, double Value) : CharacteristicValue(Name)
    {
        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
    }

    public record Text(CharacteristicName Name, string Value) : CharacteristicValue(Name)
    {
        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// The name of the chosen element.
    /// </summary>
    public record Enum(CharacteristicName Name, string Value) : CharacteristicValue(Name)
    {
        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
    }

    public record Array(CharacteristicName Name, byte[] Value) : CharacteristicValue(Name)
    {
        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
        public virtual bool Equals(Array? other) => base.Equals(other) && Value.SequenceEqual(other!.Value);
        public override int GetHashCode() => base.GetHashCode();
    }

    /// <summary>
    /// Four bytes, big-endian, whether they come from the data pack (Physical) or from the user
    /// as a number of seconds; every output reads them as given.
    /// </summary>
    public record PointMap(CharacteristicName Name, PointMap.PointMapInputType InputType, byte[] Value) : CharacteristicValue(Name)
    {
        public enum PointMapInputType
        {
            Physical,
            Seconds
        }

        public enum PointMapOutputType
        {
            Iot
        }

        public byte[] GetBytes(PointMapOutputType outputType) => Value;

        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
        public virtual bool Equals(PointMap? other) => base.Equals(other) && InputType == other!.InputType && Value.SequenceEqual(other.Value);
        public override int GetHashCode() => base.GetHashCode();
    }
}
