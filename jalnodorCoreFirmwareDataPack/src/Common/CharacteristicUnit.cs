namespace jalnodor.Core.FirmwareDataPack.Common;

/// <summary>
/// An empty unit stands for a number without one.
/// </summary>
public record CharacteristicUnit(string Value)
{
    public override string ToString() => Value;
    public static implicit operator string(CharacteristicUnit x) => x.Value;
}
