namespace jalnodor.Core.FirmwareDataPack.Sensor;

/// <summary>
/// The length of a characteristic's value in bytes, 1 to 255.
/// </summary>
public record CharacteristicSize(byte Value)
{
    public override string ToString() => Value.ToString();
    public static implicit operator byte(CharacteristicSize x) => x.Value;
}
