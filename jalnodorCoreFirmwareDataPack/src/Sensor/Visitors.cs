namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// The sensor variant has Array and PointMap cases in place of the ECU's NumberArray and EnumArray.
/// </summary>
public interface ICharacteristicDefinitionVisitor<T>
{
    T Visit(CharacteristicDefinition.Number definition);
    T Visit(CharacteristicDefinition.Array definition);
    T Visit(CharacteristicDefinition.Text definition);
    T Visit(CharacteristicDefinition.Enum definition);
    T Visit(CharacteristicDefinition.PointMap definition);
}

public interface ICharacteristicValueVisitor<T>
{
    T Visit(CharacteristicValue.Number value);
    T Visit(CharacteristicValue.Text value);
    T Visit(CharacteristicValue.Enum value);
    T Visit(CharacteristicValue.Array value);
    T Visit(CharacteristicValue.PointMap value);
}
