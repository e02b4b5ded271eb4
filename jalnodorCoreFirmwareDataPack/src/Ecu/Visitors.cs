/*
 * Each definition or value record's Accept calls the overload for its own type. Adding a kind
 * therefore means adding an overload here and in every implementation.
 */
namespace jalnodor.Core.FirmwareDataPack.Ecu;

public interface ICharacteristicDefinitionVisitor<T>
{
    T Visit(CharacteristicDefinition.Number definition);
    T Visit(CharacteristicDefinition.NumberArray definition);
    T Visit(CharacteristicDefinition.Text definition);
    T Visit(CharacteristicDefinition.Enum definition);
    T Visit(CharacteristicDefinition.EnumArray definition);
}

public interface ICharacteristicValueVisitor<T>
{
    T Visit(CharacteristicValue.Number value);
    T Visit(CharacteristicValue.NumberArray value);
    T Visit(CharacteristicValue.Text value);
    T Visit(CharacteristicValue.Enum value);
    T Visit(CharacteristicValue.EnumArray value);
}
