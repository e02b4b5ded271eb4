/*
 * Holds an ECU characteristic's value as one record per definition kind, each tagged with the
 * characteristic's name. Accept calls the visitor's Visit overload for the record's own type, so
 * value handling is written as one visitor instead of type checks.
 */
using System.Collections.Immutable;
using jalnodor.Core.FirmwareDataPack.Common;

namespace jalnodor.Core.FirmwareDataPack.Ecu;

public abstract record CharacteristicValue(CharacteristicName Name)
{
    public abstract T Accept<T>(ICharacteristicValueVisitor<T> visitor);

    public record Number(CharacteristicName Name, double Value) : CharacteristicValue(Name)
    {
        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// Record equality here and in EnumArray compares the ImmutableArray, which compares the
    /// underlying array instance rather than its elements.
    /// </summary>
    public record NumberArray(CharacteristicName Name, ImmutableArray<double> Values) : CharacteristicValue(Name)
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

    /// <summary>
    /// Holds one element name per entry of the block.
    /// </summary>
    public record EnumArray(CharacteristicName Name, ImmutableArray<string> Values) : CharacteristicValue(Name)
    {
        public override T Accept<T>(ICharacteristicValueVisitor<T> visitor) => visitor.Visit(this);
    }
}
